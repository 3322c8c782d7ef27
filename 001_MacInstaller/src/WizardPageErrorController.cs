/*
 * Shows the installation errors posted to the shared InstallationState as styled text and decides
 * what happens when the user leaves the page. Initialize marks the page as the out-of-sequence
 * ErrorPage. AwakeFromNib sets up the banner and text view. Each Activated rebuilds the text from
 * PostedErrors, writing a caption, message, exception type and recursive stack traces for each
 * distinct error. Both navigation directions go to the error context's ReturnToPage, and when the
 * context asks to terminate, being added enables Quit and being removed ends the application.
 */
using Foundation;
using AppKit;
using System;
using System.Linq;
using System.CodeDom.Compiler;
using static Mono.Unix.Catalog;
using CoreGraphics;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Reporting;

namespace MacInstaller {
	[Register("WizardPageErrorController")]
	public class WizardPageErrorController : WizardPageBaseController
	{
		/// <summary>
		/// Appended as a bare line break; its Value string is also restyled so styled newlines
		/// match the line that follows.
		/// </summary>
		static readonly NSAttributedString newline = new NSAttributedString(Environment.NewLine);
		static readonly NSColor          Black = NSColor.FromDeviceRgba(0, 0, 0, 1);

		#region Constructors

		public WizardPageErrorController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public WizardPageErrorController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		/// <summary>
		/// Loads the "WizardPageError" nib from the main bundle.
		/// </summary>
		public WizardPageErrorController () : base ("WizardPageError", NSBundle.MainBundle)
		{
			Initialize ();
		}

		#endregion

		[Outlet]
		NSTextField BannerLabel { get; set; }

		[Outlet]
		NSTextView ErrorsTextView { get; set; }

		[Outlet]
		NSButton OpenLogButton { get; set; }

		void Initialize ()
		{
			OutOfSequence = true;
			Initialize (WizardPages.ErrorPage, null, GetString ("Something went wrong…"));
		}

		public new WizardPageError View {
			get {
				return (WizardPageError) base.View;
			}
		}
		
		/// <summary>
		/// Each outlet is disposed and set to null behind a null check, so calling this twice does
		/// no harm.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (ErrorsTextView != null) {
				ErrorsTextView.Dispose ();
				ErrorsTextView = null;
			}

			if (OpenLogButton != null) {
				OpenLogButton.Dispose ();
				OpenLogButton = null;
			}

			if (BannerLabel != null) {
				BannerLabel.Dispose ();
				BannerLabel = null;
			}
		}

		#region NSViewController

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			string reportMessage = string.Empty;
			// The banner shows the anonymized-report note only for errors that end the
			// application; otherwise the empty string clears the label.
			if (InstallationState.Instance.ErrorContext.TerminateApplication)
				reportMessage = GetString ("Error reports are anonymized and stripped of personal data before sending.");
			
			BannerLabel.StringValue = reportMessage;
			ErrorsTextView.TextContainerInset = new CGSize (40, 32);
			ErrorsTextView.Font = NSFont.FromFontName ("Menlo", 12);
			var style = new NSMutableParagraphStyle ();
			style.LineHeightMultiple = 1.2f;
			ErrorsTextView.DefaultParagraphStyle = style;
			// CriticalRequest keeps drawing the user's attention until the application becomes
			// active.
			NSApplication.SharedApplication.RequestUserAttention (NSRequestUserAttentionType.CriticalRequest);
		}
		
		public override void Activated (bool returningFromErrorPage)
		{
			base.Activated (returningFromErrorPage);

			// Rebuilt on every activation so errors posted since the last visit appear.
			FormatErrorDetail (InstallationState.Instance);
		}

		public override void ViewDidLayout ()
		{
			base.ViewDidLayout ();

			// The y of -32 mirrors the 32-point vertical text inset set in AwakeFromNib.
			ErrorsTextView.ScrollPoint (new CoreGraphics.CGPoint (0, -32));
		}
		#endregion

		#region Formatting Logic

		void FormatErrorDetail (InstallationState iis)
		{
			var store = ErrorsTextView.TextStorage;
			// Clearing first keeps repeated activations from duplicating the error list.
			store.Replace (new NSRange (0, store.Length), string.Empty);

			var errors = iis.PostedErrors;
			if (errors == null || errors.Count == 0) {
				AppendLineWithStyle (
					ErrorsTextView,
					GetString ("No errors to report."),
					NSColor.Red,
					NSFontTraitMask.Bold);
				return;
			}

			// All NoMatch contexts share the key "NoMatch", so only the first is shown; any other
			// context is keyed by its own hash code. For example, three NoMatch errors plus two
			// distinct others give three entries.
			foreach (var ec in errors.DistinctBy (ctx =>
			{
				return ctx.FailureCause == InstallationFailureCause.NoMatch ? ctx.FailureCause.ToString () : ctx.GetHashCode ().ToString ();
			})) {

				if (ec == null)
					continue;

				bool exceptionMessageUsed;

				string summary = FormatErrorSummary (ec, out exceptionMessageUsed);

				// null - no error, just don't output anything.
				// .Length == 0 - don't do pretty print and just emit
				// the output.
				if (summary == null)
					continue;
				
				// An empty summary means neither a summary nor an exception, so only a blank line
				// is written.
				if (summary.Length == 0) {
					store.Append (newline);
					continue;
				}

				// ERROR CAPTION (WITH ADVISORY)
				AppendLineWithStyle (ErrorsTextView, summary, Black, null, 0, false);
				var ex = ec.Exception;

				if (ex == null) {
					store.Append (newline);
					continue;
				}

				// ERROR MESSAGE
				if (!exceptionMessageUsed) {
					AppendLineWithStyle (
						ErrorsTextView,
						string.Format ("Message: {0}", ex.Message),
						Black,
						null,
						1);
				}

				// ERROR TYPE
				AppendLineWithStyle (
					ErrorsTextView,
					string.Format ("Exception type: {0}", ex.GetType ()),
					Black,
					null,
					1);

				ErrorsTextView.TextStorage.Append (newline);
				// Starting at 0 puts the top trace at indent 1.
				FormatStackTraceRecursively (ex, 0);
				store.Append (newline);
				store.Append (newline);
			}
		}

		/// <summary>
		/// Each exception prints its own trace at indent + 1, and its children recurse at indent +
		/// 2. For example, outer at 0 prints at 1, its inner at 3, and that one's inner at 5. An
		/// AggregateException with inner exceptions walks all of them and returns, so its
		/// InnerException, which is the first of those, is not printed twice.
		/// </summary>
		void FormatStackTraceRecursively (Exception ex, int indent)
		{
			if (ex == null)
				return;

			var agg = ex as AggregateException;
			FormatStackTrace (ErrorsTextView, ex, indent + 1);

			if (agg != null && agg.InnerExceptions != null && agg.InnerExceptions.Count > 0) {
				foreach (var inner in agg.InnerExceptions)
					FormatStackTraceRecursively (inner, indent + 2);
				return;
			}

			if (ex.InnerException != null)
				FormatStackTraceRecursively (ex.InnerException, indent + 2);
		}

		void FormatStackTrace(NSTextView errors, Exception ex, int indent = 2)
		{
			string stackTrace = ex.StackTrace;

			// An exception that was never thrown has no stack trace, so nothing is written for it.
			if (string.IsNullOrEmpty (stackTrace))
				return;

			var storage = errors.TextStorage;
			// Splitting on '\n' and then trimming also drops the '\r' of CRLF line endings; blank
			// lines are kept as plain newlines.
			string[] lines = stackTrace.Split ('\n');
			foreach (string rawline in lines) {
				string line = rawline.Trim ();
				if (string.IsNullOrEmpty (line)) {
					storage.Append (newline);
					continue;
				}

				AppendLineWithStyle (errors, line, NSColor.Black, NSFontTraitMask.Italic, indent);
			}
		}

		void AppendLineWithStyle (
			NSTextView errors, string line, NSColor color,
			NSFontTraitMask? trait = null,
			int indent = 0,
			bool prependNewline = true)
		{
			// An empty line adds nothing, not even its leading newline.
			if (string.IsNullOrEmpty (line))
				return;

			NSFont font = AddStyleToFont (errors.Font, trait);

			// The leading newline gets the same color, font and indent as the line.
			NSTextStorage store = errors.TextStorage;
			if (prependNewline)
				store.Append (newline.Value.GetStyledString (color, font, indent));

			var msg = line.GetStyledString (color, font, indent);
			store.Append (msg);
		}
		
		NSFont AddStyleToFont (NSFont templateFont, NSFontTraitMask? trait)
		{
			// Falls back to the small system font when the text view has no font.
			if (templateFont == null)
				templateFont = NSFont.SystemFontOfSize (NSFont.SmallSystemFontSize);

			if (trait == null)
				return templateFont;

			return NSFontManager.SharedFontManager.ConvertFont (templateFont, trait.Value);
		}

		/// <summary>
		/// A null context returns null, so the entry is skipped. A context with neither a summary
		/// nor an exception returns an empty string.
		/// </summary>
		string FormatErrorSummary(ErrorContext ec, out bool exceptionMessageUsed)
		{
			exceptionMessageUsed = false;
			if (ec == null)
				return null;

			string caption = string.Empty;
			if (!string.IsNullOrEmpty (ec.ErrorSummary))
				caption = ec.ErrorSummary;
			else if (ec.Exception != null) {
				caption = ec.Exception.Message;
				exceptionMessageUsed = true;
			}
		
			return caption;
		}
		#endregion

		#region WizardPageBaseController implementation
		public override void AddedToOwner (MainWindowController owner)
		{
			// This does not call the base, so Owner stays unset for this page and a null owner is
			// ignored instead of throwing.
			if (owner != null) {
				ErrorContext ctx = InstallationState.Instance.ErrorContext;
				if (ctx != null && ctx.TerminateApplication)
					owner.EnableQuit ();

				// Paired with ShowErrors in RemovedFromOwner.
				owner.HideErrors ();
			}
		}

		public override void RemovedFromOwner (MainWindowController owner)
		{
			if (owner != null) {
				ErrorContext ctx = InstallationState.Instance.ErrorContext;
				if (ctx != null && ctx.TerminateApplication) {
					owner.DisableQuit ();
					// Quit is disabled before the application terminates once a fatal error page
					// is left.
					NSRunningApplication.CurrentApplication.Terminate ();
				}

				owner.ShowErrors ();
			}
		}

		/// <summary>
		/// Continue and Back both lead to the same return page.
		/// </summary>
		public override WizardPages SelectNextPage ()
		{
			return GetReturnPage ();
		}

		public override WizardPages SelectPreviousPage ()
		{
			return GetReturnPage ();
		}

		public override void BeforeContinue ()
		{
		}

		WizardPages GetReturnPage ()
		{
			var ec = InstallationState.Instance.ErrorContext;
			WizardPages ret = WizardPages.Unknown;

			// Only a boxed WizardPages value counts; any other type of ReturnToPage leaves the
			// result Unknown.
			if (ec != null && ec.ReturnToPage != null && ec.ReturnToPage.GetType () == typeof (WizardPages)) {
				ret = (WizardPages)ec.ReturnToPage;

				// Error page os special - since it's `OutOfSequence`, going back
				// leads to an inifinite loop - GoBack() triggers Activated(),
				// which is called during initialization, even when Activated is
				// supposed to be called baecause user clicked Back button.
				//let it manage its own return page.
				if (ret == WizardPages.ErrorPage)
					ret = WizardPages.Unknown;
			}

			return ret;
		}

		#endregion

		#region Actions

		[Action("OnOpenInstallationLogClicked:")]
		void OnOpenInstallationLogClicked(NSButton sender)
		{
			Utilities.OpenInstallationLog ();
		}

		#endregion
	}
}
