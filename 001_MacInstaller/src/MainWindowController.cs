/*
 * Runs the installer's main window as a page wizard. Initialize registers the page controllers in
 * navigation order, both in a list and in a dictionary keyed by page kind, then shows the first
 * page. Continue and Go Back first ask the active page for an explicit next or previous page;
 * otherwise they walk the list to the nearest visible in-sequence page. DoActivatePage swaps that
 * page's view into the window, relabels the buttons and re-pins the bottom label. Errors posted to
 * the shared InstallationState reveal the detail and manual-instruction buttons, and then either
 * show an installation error slide with Retry/Quit or put Continue into quit mode.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Foundation;
using AppKit;
using CoreGraphics;
using Mono.Unix;
using Mono.Unix.Native;

using Xamarin.Web.Installer;

namespace MacInstaller
{
	[Register ("MainWindowController")]
	public class MainWindowController : NSWindowController
	{
		/// <summary>
		/// Static, so every instance of this controller shares one manual-instructions window
		/// controller; it is created on the first click and reshown on later clicks.
		/// </summary>
		private static NSWindowController manualInstallationWindowController;
		
		
		#region Constructors
		
		// Called when created from unmanaged code
		public MainWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public MainWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// This window controller is always listed in the MainWindow.xib file, no need to
		// explicitly load it.
		public MainWindowController () : base ("MainWindow")
		{
			Initialize ();
		}
		
		#endregion
		
		#region Outlets
		[Outlet]
		NSTextField BottomLabel { get; set; }

		[Outlet]
		NSButton ContinueButton { get; set; }

		[Outlet]
		NSTextField DescriptionLabel { get; set; }

		[Outlet]
		NSButton GoBackButton { get; set; }

		[Outlet]
		NSTextField InstallerVersion { get; set; }

		[Outlet]
		NSView IntroductionView { get; set; }

		[Outlet]
		NSButton ManualInstructionsButton { get; set; }

		[Outlet]
		NSButton MoreInfoButton { get; set; }

		[Outlet]
		NSView PagePlaceHolder { get; set; }

		[Outlet]
		NSTextField PageTitle { get; set; }
		
		[Outlet]
		NSLayoutConstraint BottomLabelTrailingToBack { get; set; }

		[Outlet]
		NSLayoutConstraint BottomLabelTrailingToContinue { get; set; }

		[Outlet]
		NSLayoutConstraint BottomLabelLeading { get; set; }

		/// <summary>
		/// Each outlet is disposed and set to null, so calling this twice does nothing the second
		/// time.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (ContinueButton != null) {
				ContinueButton.Dispose ();
				ContinueButton = null;
			}

			if (DescriptionLabel != null) {
				DescriptionLabel.Dispose ();
				DescriptionLabel = null;
			}

			if (GoBackButton != null) {
				GoBackButton.Dispose ();
				GoBackButton = null;
			}

			if (InstallerVersion != null) {
				InstallerVersion.Dispose ();
				InstallerVersion = null;
			}

			if (MoreInfoButton != null) {
				MoreInfoButton.Dispose ();
				MoreInfoButton = null;
			}

			if (ManualInstructionsButton != null) {
				ManualInstructionsButton.Dispose ();
				ManualInstructionsButton = null;
			}

			if (PagePlaceHolder != null) {
				PagePlaceHolder.Dispose ();
				PagePlaceHolder = null;
			}

			if (PageTitle != null) {
				PageTitle.Dispose ();
				PageTitle = null;
			}

			if (BottomLabel != null) {
				BottomLabel.Dispose ();
				BottomLabel = null;
			}

			if (IntroductionView != null) {
				IntroductionView.Dispose ();
				IntroductionView = null;
			}

			if (BottomLabelTrailingToBack != null) {
				BottomLabelTrailingToBack.Dispose ();
				BottomLabelTrailingToBack = null;
			}

			if (BottomLabelTrailingToContinue != null) {
				BottomLabelTrailingToContinue.Dispose ();
				BottomLabelTrailingToContinue = null;
			}

			if (BottomLabelLeading != null) {
				BottomLabelLeading.Dispose ();
				BottomLabelLeading = null;
			}
		}
		#endregion

		#region Fields

		/// <summary>
		/// Lookup by page kind; DefinePage overwrites an existing entry for a repeated kind, while
		/// the list keeps both controllers.
		/// </summary>
		Dictionary <WizardPages, WizardPageBaseController> kindToPage;
		/// <summary>
		/// Navigation order: next/previous searches walk this list by index, so the order of the
		/// DefinePage calls in Initialize is the wizard order.
		/// </summary>
		List <WizardPageBaseController> pages;
		
		WizardPageBaseController activePageController;
		WizardPageBaseController activeSequencePageController; // The in-sequence page that was active last
		
		/// <summary>
		/// When true, OnContinueClicked terminates the application instead of navigating.
		/// EnableQuit sets it; DisableQuit and the error-slide buttons clear it.
		/// </summary>
		bool quitMode = false;
		
		#endregion
		
		#region Properties

		/// <summary>
		/// Casts the base window, so this throws InvalidCastException if the nib's window is not a
		/// MainWindow.
		/// </summary>
		public new MainWindow Window {
			get { return (MainWindow)base.Window; }
		}

		/// <summary>
		/// Navigation and activation methods bail out when this is true, which covers calls made
		/// before DefinePage has run.
		/// </summary>
		bool NoPages {
			get {
				return pages == null || kindToPage == null || pages.Count == 0 || kindToPage.Count == 0;
			}
		}
		#endregion

		#region Methods

		/// <summary>
		/// Called from every constructor. The error handler is subscribed before any page exists,
		/// and ActivatePage runs only after all pages are defined. pages[0] is the introduction
		/// page because it is defined first.
		/// </summary>
		void Initialize ()
		{
			Window.Title = string.Format (Catalog.GetString ("{0} – Installation"), Xamarin.Web.Installer.Utilities.ProductName);

			InstallerVersion.Hidden = true;
			
			// Subscribes for the controller's lifetime; HandleErrorPosted relays non-permanent
			// errors to ShowErrors.
			InstallationState.Instance.ErrorPosted += HandleErrorPosted;
			
			SetContinueButtonDefault ();

			DefinePage (new WizardPageIntroductionController (), isCurrent: true);
			// Pages defined with isVisible false start hidden and are skipped by GetPageNavIndex
			// until EnablePage shows them.
			DefinePage (new WizardPageNoXCodeController (), isVisible: false);
			DefinePage (new WizardPageProductSelectionController (), isVisible: false);
			DefinePage (new WizardPageInteractionsController ());
			DefinePage (new WizardPageInstallationController ());
			DefinePage (new WizardPageSummaryController ());
			DefinePage (new WizardPageErrorController (), isVisible: false);
			DefinePage (new WizardPageInstallationFailureController (), isVisible: false);
			
			ActivatePage (pages [0]);
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			// On Visual Studio Mac, XCode event bubbling causes these controls to get localized twice if localized in
			// designer file. So adding the localized strings here.
			ManualInstructionsButton.Title = Catalog.GetString ("Manual Instructions");
			GoBackButton.Title = Catalog.GetString ("Go Back");
			ContinueButton.Title = Catalog.GetString ("Continue");
			MoreInfoButton.Title = Catalog.GetString ("Details…");
		}

		/// <summary>
		/// Queued asynchronously with BeginInvokeOnMainThread, so the label may still be visible
		/// when this returns.
		/// </summary>
		public void HideBottomLabel ()
		{
			using (ThreadWrapper.Get ()) {
				BeginInvokeOnMainThread (() => {
					BottomLabel.Hidden = true;
				});
			}
		}

		public void ShowBottomLabel ()
		{
			using (ThreadWrapper.Get ()) {
				BeginInvokeOnMainThread (() => {
					BottomLabel.Hidden = false;
				});
			}
		}

		public void HideErrors ()
		{
			using (ThreadWrapper.Get ()) {
				BeginInvokeOnMainThread (() => {
					ManualInstructionsButton.Hidden = true;
					MoreInfoButton.Hidden = true;
				});
			}
		}

		/// <summary>
		/// Must run on the main thread, because it touches controls directly; HandleErrorPosted and
		/// DoActivatePage call it there. While the installation error slide is up it does nothing,
		/// so repeated errors don't reapply the Retry/Quit buttons.
		/// </summary>
		public void ShowErrors ()
		{
			if (PresentingErrorSlide)
				return;

			BottomLabel.Hidden = true;

			var posted = InstallationState.Instance.PostedErrors;
			
			if (posted == null || posted.Count () == 0) {
				ManualInstructionsButton.Hidden = true;
				MoreInfoButton.Hidden = true;
				return;
			}

			// Details stays hidden when the first posted error carries no exception, detail or
			// summary, since the error page would have nothing to show.
			MoreInfoButton.Hidden = posted.Count () == 0 || (posted [0].Exception == null && String.IsNullOrEmpty (posted [0].ErrorDetail) && String.IsNullOrEmpty (posted [0].ErrorSummary));
			ManualInstructionsButton.Hidden = false;

			// Keep the initial introduction page free of buttons.
			if (activePageController.PageKind == WizardPages.Introduction)
				return;
			
			// On the installation page, errors switch to the Retry/Quit slide. On any other page
			// Continue becomes Quit, except when the error context says to return to installation,
			// where retry is expected.
			if (activePageController.PageKind == WizardPages.Installation) {
				ActivateInstallationErrorSlideButtons (activePageController);
			} else {
				if (InstallationState.Instance.ErrorContext == null || InstallationState.Instance.ErrorContext.ReturnToPage == null || (WizardPages)InstallationState.Instance.ErrorContext.ReturnToPage != WizardPages.Installation) // We don't want to re-enable quit when there is an error and just retrying scenario
					EnableQuit ();
			}
		}
		
		void HandleErrorPosted (object sender, ErrorServiceErrorPostedEventArgs e)
		{
			// Permanent errors are not surfaced through the bottom buttons.
			if (e.Context.Location == ErrorLocation.Permanent)
				return;
			
			using (ThreadWrapper.Get ()) {
				// ShowErrors touches AppKit controls, so it is queued onto the main thread.
				BeginInvokeOnMainThread (() => {
					ShowErrors ();
				});
			}
		}

		/// <summary>
		/// Returns false when the label's frame is narrower than the size GetRenderSize reports;
		/// only the width is compared, so a text taller than the frame still passes.
		/// </summary>
		bool IsLabelBigEnough (NSTextField label)
		{
			CGSize actualSize = label.Frame.Size;
			CGSize renderSize = label.GetRenderSize ();
			
			if (actualSize.Width < renderSize.Width)
				return false;
				
			return true;
		}
		
		/// <summary>
		/// These enable/disable/show/hide helpers use the synchronous InvokeOnMainThread, so the
		/// change is applied before the call returns.
		/// </summary>
		public void DisableGoBack ()
		{
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (() => {
					GoBackButton.Enabled = false;
				});
			}
		}
		
		public void EnableGoBack ()
		{
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (() => {
					GoBackButton.Enabled = true;
				});
			}
		}
		
		public void DisableContinue ()
		{
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (() => {
					ContinueButton.Enabled = false;
				});
			}
		}
		
		public void EnableContinue ()
		{
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (() => {
					ContinueButton.Enabled = true;
				});
			}
		}

		/// <summary>
		/// The current title is kept in AlternateTitle so that DisableQuit can restore it. On the
		/// error and summary pages the title is left alone, but quitMode is still set, so Continue
		/// quits there too.
		/// </summary>
		public void EnableQuit ()
		{
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (() => {
					if (activePageController.PageKind != WizardPages.ErrorPage && activePageController.PageKind != WizardPages.Summary) { // Don't mess when on error or summary page
						ContinueButton.AlternateTitle = ContinueButton.Title;
						ContinueButton.Title = Catalog.GetString ("Quit");
					}
				});
				// Set after the main-thread block has finished, and Continue is enabled so the
				// user can actually quit.
				quitMode = true;
				EnableContinue ();
			}
		}

		public void DisableQuit ()
		{
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (() => {
					// If EnableQuit never stored a title, this falls back to the localized
					// "Continue".
					if (String.IsNullOrEmpty (ContinueButton.AlternateTitle))
						ContinueButton.Title = Catalog.GetString ("Continue");
					else
						ContinueButton.Title = ContinueButton.AlternateTitle;
				});
				quitMode = false;
			}
		}
		
		public void HideGoBack ()
		{
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (() => {
					GoBackButton.Hidden = true;
				});
			}
		}
		
		public void ShowGoBack ()
		{
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (() => {
					GoBackButton.Hidden = false;
				});
			}
		}
		
		/// <summary>
		/// A key equivalent of "\r" lets the Return key press Continue.
		/// </summary>
		public void SetContinueButtonDefault ()
		{
			ContinueButton.BecomeFirstResponder ();
			ContinueButton.KeyEquivalent = "\r";
		}
		
		public void UnsetContinueButtonDefault ()
		{
			ContinueButton.ResignFirstResponder ();
			ContinueButton.KeyEquivalent = String.Empty;
		}
		
		/// <summary>
		/// Unknown kinds and any exception both count as not visible; the exception is passed to
		/// the shared handler rather than rethrown.
		/// </summary>
		public bool IsPageVisible (WizardPages kind)
		{
			try {
				WizardPageBaseController page = GetPage (kind);
				if (page == null)
					return false;

				return !page.IsHidden;
			} catch (Exception ex) {
				Utilities.ProcessUnhandledException (ex);
				return false;
			}
		}

		/// <summary>
		/// Returns null both for a kind that was never defined and for a null entry, so callers
		/// check null only.
		/// </summary>
		WizardPageBaseController GetPage (WizardPages kind)
		{
			WizardPageBaseController page;

			if (!kindToPage.TryGetValue (kind, out page) || page == null)
				return null;

			return page;
		}

		public void EnablePage (WizardPages kind)
		{
			SetPageState (kind, true);
		}

		public void DisablePage (WizardPages kind)
		{
			SetPageState (kind, false);
		}

		/// <summary>
		/// DoSetPageState reads and writes page state, so it runs synchronously on the main thread.
		/// </summary>
		void SetPageState (WizardPages kind, bool enabled)
		{
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (() => {
					DoSetPageState (kind, enabled);
				});
			}
		}

		void DoSetPageState (WizardPages kind, bool enabled)
		{
			try {
				if (NoPages)
					return;

				WizardPageBaseController page = GetPage (kind);
				// IsHidden != enabled means the page is already in the requested state. For
				// example, enabling (true) a page whose IsHidden is false returns here.
				if (page == null || page.IsHidden != enabled) // Nothing to do
					return;
				page.IsHidden = !enabled;

				if (page.OutOfSequence)
					return;

			} catch (Exception ex) {
				Utilities.ProcessUnhandledException (ex);
			}
		}
		
		/// <summary>
		/// The collections are created lazily on the first call. isVisible only sets the starting
		/// IsHidden flag; isCurrent is not read here.
		/// </summary>
		void DefinePage (WizardPageBaseController pageController, bool isCurrent = false, bool isVisible = true)
		{
			if (pages == null)
				pages = new List <WizardPageBaseController> ();
			
			if (kindToPage == null)
				kindToPage = new Dictionary <WizardPages, WizardPageBaseController> ();

			pageController.IsHidden = !isVisible;
			
			pages.Add (pageController);
			kindToPage [pageController.PageKind] = pageController;
		}
		
		/// <summary>
		/// For a kind with no page, GetPage returns null and DoActivatePage then does nothing.
		/// </summary>
		public void ActivatePage (WizardPages kind)
		{
			if (NoPages)
				return;
			
			ActivatePage (GetPage (kind));
		}
		
		void ActivatePage (WizardPageBaseController pageController)
		{
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (() => {
					DoActivatePage (pageController);
				});
			}			
		}

		/// <summary>
		/// True while the installation page shows its Retry/Quit error slide. It is set by
		/// ActivateInstallationErrorSlideButtons and cleared on retry or by
		/// ActivateInstallationNormalButtons.
		/// </summary>
		bool PresentingErrorSlide;

		void DoActivatePage (WizardPageBaseController pageController)
		{
			try {
				if (pageController == null)
					return;

				var newView = pageController.View;
				if (newView == null)
					throw new InvalidOperationException ("View must be present.");

				// Button titles are reset to Continue/Cancel on every activation, then the
				// page-kind checks below override them, so no label carries over from the previous
				// page.
				ContinueButton.Cell.Title = Catalog.GetString ("Continue");
				GoBackButton.Cell.Title = Catalog.GetString ("Cancel");
				GoBackButton.Hidden = false;

				if (pageController.PageKind == WizardPages.Introduction) {
					ContinueButton.Cell.Title = Catalog.GetString ("Accept");
					GoBackButton.Cell.Title = Catalog.GetString ("Cancel");
				}

				if (pageController.PageKind == WizardPages.Summary) {
					ContinueButton.Cell.Title = Catalog.GetString ("Done");
					ContinueButton.KeyEquivalent = String.Empty;
					HideGoBack ();
				}
				
				if (pageController.PageKind == WizardPages.ErrorPage) {
					// Activating Error slide after data loss errors
					// If the error is that of data-loss the application should close once user receives the error.
					// Thereby changing buttons respectively
					if (InstallationState.Instance.ErrorContext.TerminateApplication) {
						ContinueButton.Cell.Title = Catalog.GetString ("Send to Microsoft");
						GoBackButton.Cell.Title = Catalog.GetString ("Quit");
					} else {
						HideGoBack ();
						EnableContinue ();
						ContinueButton.Cell.Title = Catalog.GetString ("Back");
					}
				}
				
				// The two trailing constraints swap priorities (999 vs 500) and active state. Here
				// the label is right-aligned against Go Back; on the installation page it is
				// pinned from the leading edge to Continue.
				if (pageController.PageKind == WizardPages.ProductSelection) {
					BottomLabel.Alignment = NSTextAlignment.Right;
					BottomLabelTrailingToBack.Priority = 999;
					BottomLabelTrailingToBack.Active = true;
					BottomLabelTrailingToContinue.Priority = 500;
					BottomLabelTrailingToContinue.Active = false;
					BottomLabelLeading.Active = false;
				}

				if (pageController.PageKind == WizardPages.Installation) {
					BottomLabel.Alignment = NSTextAlignment.Left;
					BottomLabelTrailingToBack.Active=false;
					BottomLabelTrailingToBack.Priority = 500;
					BottomLabelTrailingToContinue.Priority = 999;
					BottomLabelTrailingToContinue.Active = true;
					BottomLabelLeading.Active = true;
					BottomLabel.StringValue = Catalog.GetString ("macOS may ask for your administrator password several times during installation.");
					
					// We activate normal buttons only when page is reactivated (for example after GoBack)
					ActivateInstallationNormalButtons ();
				}

				DescriptionLabel.Cell.Title = pageController.BulletText;
				NSView oldView;
				bool presentingErrorPage;
				
				oldView = activePageController != null ? activePageController.View : null;
				if (oldView != null && oldView.Superview != null) {
					// Records whether the page being left is the error page; Activated receives
					// this, so the page can tell it was reached by returning from an error.
					presentingErrorPage = activePageController.PageKind == WizardPages.ErrorPage;
					if (newView == null)
						oldView.RemoveFromSuperview ();
					else
						oldView.RemoveFromSuperviewWithoutNeedingDisplay ();
					activePageController.Deactivated ();
					activePageController.RemovedFromOwner (this);
					activePageController = null;
				} else {
					presentingErrorPage = false;
				}

				if (pageController != null) {
					CGRect frame;

					// The new page takes the frame of a placeholder view from the nib,
					// IntroductionView for the introduction and PagePlaceHolder otherwise. The
					// placeholder is removed so it doesn't overlap the page.
					if (pageController.PageKind == WizardPages.Introduction) {
						frame = IntroductionView.Frame;
						if (IntroductionView.Superview != null)
							IntroductionView.RemoveFromSuperviewWithoutNeedingDisplay ();
					} else {
						frame = PagePlaceHolder.Frame;
						if (PagePlaceHolder.Superview != null)
							PagePlaceHolder.RemoveFromSuperviewWithoutNeedingDisplay ();
					}
					newView.Frame = frame;
					newView.Hidden = false;
					Window.ContentView.AddSubview (newView);
					// Adding DescriptionLabel again after the page view puts it last among the
					// content view's subviews, drawn above the page.
					Window.ContentView.AddSubview (DescriptionLabel);

					activePageController = pageController;
					pageController.AddedToOwner (this);
					// Out-of-sequence pages such as the error page don't move the navigation
					// anchor, so the next or previous search resumes from the last in-sequence
					// page.
					if (!pageController.OutOfSequence)
						activeSequencePageController = pageController;
					
					if (pageController.PageKind == WizardPages.Installation && ((WizardPageInstallationController)pageController).IsOnErrorSlide) {
						ShowErrors ();
					}

					pageController.Activated (presentingErrorPage);

					PageTitle.StringValue = pageController.PageTitle;
					if (pageController.PageKind == WizardPages.PrerequisitesNoXCode) {
						DescriptionLabel.Hidden = false;
						EnableGoBack ();
					} else {
						DescriptionLabel.Hidden = true;
					}
					// Forces an immediate redraw after the views were swapped.
					Window.ViewsNeedDisplay = true;
					Window.Display ();
				}
			} catch (Exception ex) {
				Utilities.ProcessUnhandledException (ex, "While activating new page.");
			}
		}

		public void ActivateNextPage ()
		{
			try {
				if (NoPages)
					return;
				
				// The active page can veto leaving via CanContinue; when it does, nothing happens.
				if (activePageController != null && !activePageController.CanContinue ())
					return;
				
				if (activePageController != null) {
					activePageController.BeforeContinue ();
					// A page may name its successor explicitly; WizardPages.Unknown means "use
					// list order".
					WizardPages next = activePageController.SelectNextPage ();
					if (next != WizardPages.Unknown) {
						ActivatePage (next);
						return;
					}
					// Revert back error slide buttons once installation is complete
					if (activePageController.PageKind == WizardPages.Installation && ((WizardPageInstallationController)activePageController).IsOnErrorSlide) {
						ActivateInstallationNormalButtons ();
						return;
					}
				}

				int startIndex;
				if (!GetPageNavIndex (1, out startIndex))
					return;
				
				// Starting at the first visible page after the anchor, this takes the first page
				// that is not out of sequence. With the order from Initialize, Introduction (0)
				// skips hidden 1 and 2 and lands on Interactions (3). Index -1 makes JumpToPage do
				// nothing.
				int index = pages.FindIndex (startIndex, page => {
					if (page.OutOfSequence)
						return false;
					return true;
				});

				JumpToPage (index);
			} catch (Exception ex) {
				Utilities.ProcessUnhandledException (ex, "While activating next page.");
			}
		}

		public void ActivatePreviousPage ()
		{
			try {
				if (NoPages)
					return;

				if (activePageController != null) {
					activePageController.BeforeGoBack ();
					WizardPages prev = activePageController.SelectPreviousPage ();
					if (prev != WizardPages.Unknown) {
						ActivatePage (prev);
						return;
					}
				}

				int endIndex;
				if (!GetPageNavIndex (-1, out endIndex))
					return;

				int curIndex = 0;
				// The predicate counts calls as FindIndex walks from 0 and matches exactly when
				// the count reaches endIndex, so index equals endIndex. For example, endIndex 2
				// matches on the third element.
				int index = pages.FindIndex (curIndex, page => {
					if (curIndex > endIndex)
						return false;
					if (curIndex == endIndex)
						return true;
					curIndex++;
					return false;
				});

				JumpToPage (index);
			} catch (Exception ex) {
				Utilities.ProcessUnhandledException (ex, "While activating previous page.");
			}
		}
		
		/// <summary>
		/// Replaces the shared error context on each call. ReturnToPage records the current page,
		/// which ShowErrors later checks to decide whether Continue should become Quit.
		/// </summary>
		public void ActivateErrorPage (bool terminateApplication = false)
		{
			var context = InstallationState.Instance.ErrorContext = new ErrorContext {
				ErrorSummary = Catalog.GetString ("Some errors have occurred."),
				TerminateApplication = terminateApplication
			};

			if (activePageController != null)
				context.ReturnToPage = activePageController.PageKind;
			
			EnableGoBack ();
			ActivatePage (WizardPages.ErrorPage);
		}

		/// <summary>
		/// Must be given the installation page controller, because it is cast unchecked. quitMode
		/// is cleared so that Continue runs the Retry branch of OnContinueClicked, and
		/// PresentingErrorSlide blocks further ShowErrors calls.
		/// </summary>
		void ActivateInstallationErrorSlideButtons (WizardPageBaseController pageController)
		{
			((WizardPageInstallationController)pageController).ShowErrorSlide ();
			ContinueButton.Title = Catalog.GetString ("Retry");
			GoBackButton.Title = Catalog.GetString ("Quit");
			ShowGoBack ();
			EnableGoBack ();
			quitMode = false;
			SetContinueButtonDefault ();
			PresentingErrorSlide = true;
		}
		
		public void ActivateInstallationNormalButtons ()
		{
			ContinueButton.Cell.Title = Catalog.GetString ("Cancel");
			HideGoBack ();
			// Clearing the key equivalent stops the Return key from pressing Cancel during
			// installation.
			ContinueButton.KeyEquivalent = String.Empty;
			PresentingErrorSlide = false;
		}
		
		public void SetContinueButtonTitle (string title)
		{
			ContinueButton.Title = title;
		}

		public void SetBottomLabelText (string text)
		{
			BottomLabel.StringValue = text;
		}
		
		/// <summary>
		/// Moves from the anchor page (index 0 when there is none) one step at a time in direction,
		/// returning the first visible page. For example, from Introduction with +1: indices 1 and
		/// 2 are hidden and 3 is visible, so the result is true with 3. It returns false when it
		/// runs off either end. The anchor must be in the list or this throws.
		/// </summary>
		bool GetPageNavIndex (int direction, out int startIndex)
		{
			if (activeSequencePageController == null) {
				startIndex = 0;
			} else {
				startIndex = pages.IndexOf (activeSequencePageController);

				if (startIndex < 0)
					throw new InvalidOperationException ("Internal error.");
			}
			
			startIndex += direction;
			while (startIndex >=0 && startIndex < pages.Count) {
				WizardPageBaseController page = pages [startIndex];

				if (page != null && !page.IsHidden)
					return true;

				startIndex += direction;
			}

			return false;
		}
		
		/// <summary>
		/// Out-of-range indices, including -1 from FindIndex, are ignored.
		/// </summary>
		void JumpToPage (int index)
		{
			if (index < 0 || index >= pages.Count)
				return;
			
			WizardPageBaseController nextPage = pages [index];
			if (nextPage == null)
				throw new InvalidOperationException ("Internal error.");
			
			ActivatePage (nextPage);
		}
		#endregion

		#region Events and delegates

		[Action ("OnGoBackClicked:")]
		void OnGoBackClicked (NSButton sender)
		{
			// On these early pages the button reads Cancel and quits the application; elsewhere it
			// steps back.
			if (activePageController.PageKind == WizardPages.Introduction || activePageController.PageKind == WizardPages.ProductSelection ||  activePageController.PageKind == WizardPages.Detection || activePageController.PageKind == WizardPages.PrerequisitesNoXCode) {
				NSRunningApplication.CurrentApplication.Terminate ();
			} else
				ActivatePreviousPage ();
		}
		
		[Action ("OnContinueClicked:")]
		void OnContinueClicked (NSObject sender)
		{
			// Quit mode overrides every other Continue behavior.
			if (quitMode) {
				NSRunningApplication.CurrentApplication.Terminate ();
				return;
			} 
			
			if (activePageController.PageKind == WizardPages.Installation) {
				// On the installation page the button's role comes from the page's own state:
				// cancel the running install, retry failed operations, or advance.
				switch (((WizardPageInstallationController)activePageController).ContinueButtonState) {
				case WizardPageInstallationController.ContinueButtonStates.Cancel:
					((WizardPageInstallationController)activePageController).Cancel ();
					break;
				case WizardPageInstallationController.ContinueButtonStates.Retry:
					((WizardPageInstallationController)activePageController).RetryOperations ();
					PresentingErrorSlide = false;
					break;
				case WizardPageInstallationController.ContinueButtonStates.Next:
					ActivateNextPage ();
					break;
				}
			} else {
				ActivateNextPage ();
			}
		}
		
		[Action ("OnMoreInfoClicked:")]
		void OnMoreInfoClicked (NSButton sender)
		{
			ActivateErrorPage ();
		}

		[Action ("OnManualInstructionsClicked:")]
		void OnManualInstructionsClicked (NSButton sender)
		{
			// The window controller is created once and reused, so repeated clicks reshow the same
			// window.
			NSApplication.SharedApplication.InvokeOnMainThread (() => {
				if (manualInstallationWindowController == null) {
					manualInstallationWindowController = new ManualInstallationWindowController (true);
				}
				manualInstallationWindowController.ShowWindow (manualInstallationWindowController);
			});
		}
		#endregion
	}
}
