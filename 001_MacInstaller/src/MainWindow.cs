/*
 * A window subclass registered as "MainWindow" so its nib can create it; it adds nothing to
 * NSWindow's behavior.
 */
using System;

using Foundation;
using AppKit;

using Xamarin.Installer;

namespace MacInstaller
{
	[Register ("MainWindow")]
	public partial class MainWindow : NSWindow
	{
		public MainWindow (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public MainWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}
	}
}
