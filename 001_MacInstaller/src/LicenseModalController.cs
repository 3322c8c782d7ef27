/*
 * Shows the welcome dialog that must be accepted before going on. On nib load it fills in
 * localized header and button text, builds the privacy and licence text with links, applies link
 * colour and line spacing, and sizes the text view to fit. Quit and Continue are raised as events
 * for an owner to handle, and once shown the dialog takes focus on Continue and can't be resized.
 */
using System;

using Foundation;
using AppKit;
using Mono.Unix;
using Xamarin.Web.Installer;
using static Xamarin.Web.Installer.Constants;

namespace MacInstaller
{
	[Register ("LicenseModalController")]
	public class LicenseModalController : NSViewController
	{
		public event EventHandler Quit;
		public event EventHandler Continue;

		private static readonly string PRIVACY_URL = FWLink.PrivacyStatement;
		private static readonly string LICENSE_URL = FWLink.LicenseTerms;
		/// <summary>
		/// The product name goes in as a format argument, so translators never change it.
		/// </summary>
		private static readonly string HEADER_STRING = string.Format (Catalog.GetString ("Thank you for downloading {0}"), "Visual Studio for Mac");

		/// <summary>
		/// Each link is written as &lt;url|label&gt;, and the text is later passed to
		/// GetAttributedStringWithHyperlinks.
		/// </summary>
		private static readonly string LICENSE_STRING =
			string.Format (Catalog.GetString (
				"To learn more about privacy, see the <{0}|Microsoft Privacy Statement>\n" +
				"By continuing, you agree to the <{1}|License Terms>"), PRIVACY_URL, LICENSE_URL);

		[Outlet]
		NSButton ContinueButton { get; set; }

		[Outlet]
		NSTextField Header { get; set; }

		[Outlet]
		NSTextView LicenseText { get; set; }

		[Outlet]
		NSButton QuitButton { get; set; }

		[Outlet]
		NSLayoutConstraint LicenseTextHeight { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (ContinueButton != null) {
				ContinueButton.Dispose ();
				ContinueButton = null;
			}

			if (Header != null) {
				Header.Dispose ();
				Header = null;
			}

			if (LicenseText != null) {
				LicenseText.Dispose ();
				LicenseText = null;
			}

			if (QuitButton != null) {
				QuitButton.Dispose ();
				QuitButton = null;
			}

			if (LicenseTextHeight != null) {
				LicenseTextHeight.Dispose ();
				LicenseTextHeight = null;
			}
		}

		public LicenseModalController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public LicenseModalController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public LicenseModalController () : base ("LicenseModal", NSBundle.MainBundle)
		{
			Initialize ();
		}

		void Initialize ()
		{
			
		}

		//strongly typed view accessor
		public new LicenseModal View {
			get {
				return (LicenseModal)base.View;
			}
		}

		public override void AwakeFromNib ()
		{
			Header.StringValue = HEADER_STRING;

			ContinueButton.Title = Catalog.GetString ("Continue");
			QuitButton.Title = Catalog.GetString ("Quit");

			//Separate the linkify and the multi-line style steps because linkify is almost completely unuseful with multiline styles.
			NSMutableAttributedString attributedString = new NSMutableAttributedString (LicenseText.AttributedString);
			// The whole existing text is replaced, so any text set in the nib is discarded. The
			// replacement characters take the attributes of the text they replace.
			attributedString.Replace (new NSRange (0, LicenseText.AttributedString.Length), LICENSE_STRING);

			// Linkify the URLs by making links blue
			var attrDict = new NSMutableDictionary (LicenseText.LinkTextAttributes);
			// The link attributes are copied and their foreground colour is overridden. The copy
			// is assigned after the text is set.
			attrDict.SetValueForKey (NSColor.FromRgb (32, 188, 239), NSAttributedString.ForegroundColorAttributeName);
			LicenseText.TextStorage.SetString (attributedString.GetAttributedStringWithHyperlinks());
			LicenseText.LinkTextAttributes = attrDict;

			// Add line spacing
			var paragraphStyle = new NSMutableParagraphStyle();
			paragraphStyle.LineHeightMultiple = 1.18f;
			LicenseText.DefaultParagraphStyle = paragraphStyle;
 			// DefaultParagraphStyle affects only text added later, so the style is also applied
 			// across the full range of the current text.
 			LicenseText.TextStorage.AddAttribute(
				NSAttributedString.ParagraphStyleAttributeName,
				paragraphStyle,
				new NSRange (0, LicenseText.TextStorage.Length));

			// The height is measured at the view's current width with no height limit, giving the
			// exact height the wrapped text needs.
			var textSize = LicenseText.AttributedString.SizeForWidth ((float)LicenseText.Frame.Size.Width, float.MaxValue);
			LicenseTextHeight.Constant = textSize.Height + 6; //add 6 px to the height to prevent the scroller to be visible
		}

		public override void ViewDidAppear ()
		{
			base.ViewDidAppear ();

			View.Window.MakeFirstResponder(ContinueButton);
			// The window exists only once the view is on screen, so focus and style changes wait
			// until ViewDidAppear. Clearing the Resizable bit stops the user resizing the dialog.
			View.Window.StyleMask &= ~NSWindowStyle.Resizable;
		}

		[Action("QuitPressed:")]
		void QuitPressed(NSObject sender)
		{
			Quit(this, new EventArgs ());
		}

		[Action("ContinuePressed:")]
		void ContinuePressed(NSObject sender)
		{
			Continue(this, new EventArgs ());
		}

		public void Close()
		{
			// Closing the dialog raises Continue, so subscribers handle it the same way as
			// pressing Continue.
			Continue(this, new EventArgs ());
		}
	}
}
