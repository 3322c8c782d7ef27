/*
 * Window class registered with the Objective-C runtime as ManualInstallationWindow. Both
 * constructors call an empty Initialize, so it adds no behavior or outlets to NSWindow.
 */
using System;

using Foundation;
using AppKit;

namespace MacInstaller
{
	[Register ("ManualInstallationWindow")]
	public class ManualInstallationWindow : NSWindow
	{
		#region Constructors
		
		// Called when created from unmanaged code
		public ManualInstallationWindow (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public ManualInstallationWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}
		#endregion

		void ReleaseDesignerOutlets ()
		{
		}
	}
}
