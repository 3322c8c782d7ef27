/*
 * Declares the registered AppKit view for the Android location dialog; both native constructors
 * call the empty Initialize hook.
 */
using System;
using Foundation;
using AppKit;

namespace MacInstaller
{
	[Register("AndroidLocationModal")]
	public class AndroidLocationModal : NSView {
		public AndroidLocationModal (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public AndroidLocationModal (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		void Initialize ()
		{

		}
	}
}
