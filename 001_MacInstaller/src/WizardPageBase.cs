/*
 * Provides a wizard page background as an NSBox with no title. Initialize sets up a transparent
 * custom box at construction, and DrawRect paints a near-white fill before the base box draws its
 * border.
 */
using System;

using Foundation;
using AppKit;
using CoreGraphics;

namespace MacInstaller
{
	[Register ("WizardPageBase")]
	public class WizardPageBase : NSBox
	{
		// Called when created from unmanaged code
		public WizardPageBase (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public WizardPageBase (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		/// <summary>
		/// Reading the title always returns null, and setting it throws, so no title can be shown.
		/// </summary>
		public override string Title {
			get {
				return null;
			}
			set {
				throw new NotSupportedException ("Box title cannot be set on a wizard page.");
			}
		}

		public override NSTitlePosition TitlePosition {
			get {
				return NSTitlePosition.NoTitle;
			}
			set {
				throw new NotSupportedException ("Title position cannot be set on a wizard page.");
			}
		}

		void Initialize ()
		{
			Transparent = true;
			BoxType = NSBoxType.NSBoxCustom;
			BorderColor = NSColor.Black;
			BorderType = NSBorderType.LineBorder;
		}

		public override void DrawRect (CGRect dirtyRect)
		{
			var context = NSGraphicsContext.CurrentContext.GraphicsPort;
			// Fills only the dirty region with RGB 252,252,252 before the base drawing runs.
			NSColor.FromRgb(252, 252, 252).SetFill ();
			NSBezierPath.FillRect (dirtyRect);
			base.DrawRect (dirtyRect);
		}
	}
}
