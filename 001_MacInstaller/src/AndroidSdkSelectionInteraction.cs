/*
 * Declares the registered AppKit view of the Android SDK selection interaction; both native
 * constructors call the empty Initialize hook.
 */
using System;
using Foundation;
using AppKit;

namespace MacInstaller
{
	[Register ("AndroidSdkSelectionInteraction")]
	public class AndroidSdkSelectionInteraction : NSView
	{
		public AndroidSdkSelectionInteraction (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public AndroidSdkSelectionInteraction (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}
	}
}
