// Stand-in of the macOS AppKit framework (plain replacement): the running application.
using Foundation;

namespace AppKit
{
	public class NSRunningApplication : NSObject
	{
		public static NSRunningApplication CurrentApplication { get; } = new NSRunningApplication ();

		// As a quit request sent to the application: NSApplication.Terminate runs on the main loop
		// (the delegate may ask the user first), then NSApplication.Main returns.
		public bool Terminate ()
		{
			MainLoop.Post (() => NSApplication.SharedApplication.Terminate (null));
			return true;
		}
	}
}
