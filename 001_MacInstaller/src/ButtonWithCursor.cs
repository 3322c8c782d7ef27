/*
 * A button that shows its Cursor over its visible area while one is set and otherwise keeps
 * AppKit's default cursor rects.
 */
using System;
using AppKit;
using Foundation;

namespace MacInstaller
{
	[Register ("ButtonWithCursor")]
	public class ButtonWithCursor : NSButton
	{
		public ButtonWithCursor (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ButtonWithCursor (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public NSCursor Cursor {
			get; set;
		}

		void Initialize ()
		{
		}

		public override void ResetCursorRects ()
		{
			if (Cursor != null)
				this.AddCursorRect (this.VisibleRect (), Cursor);
			else
				base.ResetCursorRects ();
		}
	}
}
