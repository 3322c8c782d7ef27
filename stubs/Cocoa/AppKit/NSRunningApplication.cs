// Stand-in of the macOS AppKit framework (plain replacement): the running application.
using Foundation;

namespace AppKit
{
	public class NSRunningApplication : NSObject
	{
		public static NSRunningApplication CurrentApplication { get; } = new NSRunningApplication ();

		// Ends the main loop, so the program returns from NSApplication.Main.
		public bool Terminate ()
		{
			MainLoop.StopAll ();
			return true;
		}
	}
}
