/*
 * The program's start: the application object with its delegate, then the main loop.
 */
using AppKit;

namespace MacInstaller
{
	static class MainClass
	{
		static void Main (string [] args)
		{
			NSApplication.Init ();
			NSApplication.SharedApplication.Delegate = new AppDelegate ();
			NSApplication.Main (args);
		}
	}
}
