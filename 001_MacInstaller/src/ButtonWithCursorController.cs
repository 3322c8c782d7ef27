/*
 * Loads the "ButtonWithCursor" nib from the main bundle and exposes its root view as a
 * ButtonWithCursor; the cast in View throws if the nib's view has another type.
 */
using System;

using AppKit;
using Foundation;

namespace MacInstaller
{
	[Register ("ButtonWithCursorController")]
	public class ButtonWithCursorController : NSViewController
	{
		public ButtonWithCursorController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ButtonWithCursorController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public ButtonWithCursorController ()
			: base ("ButtonWithCursor", NSBundle.MainBundle)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}

		public new ButtonWithCursor View {
			get { return (ButtonWithCursor) base.View; }
		}
	}
}
