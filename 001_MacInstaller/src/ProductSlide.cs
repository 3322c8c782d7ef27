/*
 * Hosts one promotional slide as a view that hands pointer events to its attached controller, and
 * fits the slide's text to its fields. The controller calls AdjustSlideText on each layout pass.
 * It first removes line breaks from the description if the text would wrap at the current width.
 * It then sets the description's height constraint to the measured height, and finally shrinks the
 * header font until the header fits or the minimum size is reached.
 */
using System;

using Foundation;
using CoreGraphics;
using AppKit;

using Xamarin.MacDev;
using Xamarin.Web.Installer;

// This ProductSlide class represents the view portion of the slider that the user sees.
// It uses ProductSlideController to do most of the legwork.
namespace MacInstaller
{
	[Register ("ProductSlide")]
	public class ProductSlide : NSView
	{
		public ProductSlide (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ProductSlide (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		internal ProductSlideController Controller { get; set; }

		void Initialize ()
		{
		}

		public override bool AcceptsFirstMouse (NSEvent theEvent)
		{
			// If we get here on first view show, we will accept first mouse.
			// This is so we can make the link in the slides clickable the first time the user clicks on it.
			if (Controller != null) {
				// The controller accepts every first click, so a click on an inactive window still
				// reaches the slide.
				return Controller.AcceptsFirstMouse (theEvent);
			}

			return base.AcceptsFirstMouse (theEvent);
		}

		public override void MouseUp (NSEvent theEvent)
		{
			if (Controller != null) {
				Controller.MouseUp (theEvent);
			}
		}

		/// <summary>
		/// Measures the text twice, once with no width limit and once at the field's width; a
		/// taller result at the field's width means the text would wrap onto extra lines.
		/// </summary>
		static bool RequiresWrapping (NSTextField textField)
		{
			var max = textField.AttributedStringValue.SizeForWidth (float.MaxValue, float.MaxValue);
			var width = textField.AttributedStringValue.SizeForWidth ((float)textField.Frame.Width, float.MaxValue);
			return width.Height > max.Height;
		}

		public static void AdjustSlideText (NSTextField header, NSTextField description, NSLayoutConstraint descriptionHeight, float minHeaderFontSize)
		{
			if (RequiresWrapping (description)) {
				// When wrapping would happen, authored newlines become spaces, so only the field
				// width decides where the lines break.
				description.StringValue = description.StringValue.Replace ('\n', ' ');
			}

			// Adjust the height constraint for the description text so it displays properly
			var newSize = description.AttributedStringValue.SizeForWidth ((float)description.Frame.Width, float.MaxValue);
			// The height comes from measuring at the field's current width, plus 4 points.
			descriptionHeight.Constant = newSize.Height + 4;

			// Adjust the font size of the header to fit the space
			var headerTextSize = header.AttributedStringValue.SizeForWidth (1000, (float)header.Frame.Height);
			var font = header.Font;
			// Each pass drops the point size by one and measures again; a 20-point header that
			// first fits at 17 takes three passes, and with a 15-point minimum the loop stops at
			// 15 even if the header still overflows.
			while (headerTextSize.Width > header.Frame.Width) {
				if (font.PointSize - 1 < minHeaderFontSize) {
					break;
				}

				var sizedFont = NSFont.FromFontName (font.FontName, font.PointSize - 1);
				header.Font = sizedFont;
				font = sizedFont;
				headerTextSize = header.AttributedStringValue.SizeForWidth (1000, (float)header.Frame.Height);
			}
		}
	}
}
