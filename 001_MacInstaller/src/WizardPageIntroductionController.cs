/*
 * Drives the first wizard page. When the page is activated, it starts the shared task manager's
 * initial tasks and waits for them on a worker thread, showing a spinner and live status text. It
 * then shows the licence sheet and hands off to the next page. A download failure instead switches
 * the page to an error layout with Retry, Details, Quit and a clickable support image; any other
 * failure goes to the separate error page. Page state lives in the shared InstallationState
 * singleton, so ResetErrorState must clear its failure flags before a retry runs Activated again.
 * UI work is marshalled to the main thread through the owner, inside a ThreadWrapper scope.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Foundation;
using AppKit;
using CoreGraphics;
using Xamarin.Web.Installer;
using static Xamarin.Web.Installer.Constants;
using Xamarin.Web.Installer.Reporting;

using Advocate.Xcode;
using Mono.Unix;

namespace MacInstaller
{
	public partial class WizardPageIntroductionController : WizardPageBaseController
	{
		const string BULLET_TEXT = "Introduction";

		/// <summary>
		/// Font-size value passed to ProductSlide.AdjustSlideText whenever ViewDidLayout refits the
		/// error header and description.
		/// </summary>
		private static float MIN_HEADER_FONT_SIZE = 15;

		static readonly string title = string.Format(Catalog.GetString("Preparing to install {0}…"), "Visual Studio for Mac");

		/// <summary>
		/// Static, so every instance shares it. Details sets it so that the next ViewWillDisappear
		/// leaves the illustration and status label in place for the return from the error page.
		/// </summary>
		static bool GoingToShowErrorPage = false;

		/// <summary>
		/// True only while the error layout is showing; MouseUp ignores clicks when it is false.
		/// </summary>
		bool isOnErrorSlide;

		#region Constructors

		// Called when created from unmanaged code
		public WizardPageIntroductionController(IntPtr handle) : base(handle)
		{
			Initialize(WizardPages.Introduction, BULLET_TEXT, title);
		}

		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public WizardPageIntroductionController(NSCoder coder) : base(coder)
		{
			Initialize(WizardPages.Introduction, BULLET_TEXT, title);
		}

		// Call to load from the XIB/NIB file
		public WizardPageIntroductionController() : base("WizardPageIntroduction", NSBundle.MainBundle)
		{
			Initialize(WizardPages.Introduction, BULLET_TEXT, title);
		}

		#endregion

		//strongly typed view accessor
		public new WizardPageIntroduction View
		{
			get
			{
				return (WizardPageIntroduction)base.View;
			}
		}

		protected override void Initialize (WizardPages kind, string bulletText, string pageTitle)
		{
			base.Initialize (kind, bulletText, pageTitle);
		}

		/// <summary>
		/// Presents the licence sheet on the main thread. The returned task completes with true on
		/// Continue and is canceled on Quit.
		/// </summary>
		Task<bool> ShowLicenseModal ()
		{
			var t = new TaskCompletionSource<bool> ();

			LicenseModalController licenseSheetController = null;
			using (ThreadWrapper.Get ()) {
				// InvokeOnMainThread blocks until the block has run, so licenseSheetController is
				// assigned before the handlers below are attached.
				Owner.InvokeOnMainThread (() => {
					licenseSheetController = new LicenseModalController ();
					PresentViewControllerAsSheet (licenseSheetController);
				});
			}

			licenseSheetController.Continue += (sender, e) => {
				using (ThreadWrapper.Get ()) {
					Owner.InvokeOnMainThread (() => {
						DismissViewController (licenseSheetController);
						t.TrySetResult (true);
					});
				}
			};
			licenseSheetController.Quit += (sender, e) => {
				using (ThreadWrapper.Get ()) {
					Owner.InvokeOnMainThread (() => {
						DismissViewController (licenseSheetController);
						// Cancelling makes the awaiting Activated catch TaskCanceledException and
						// keep Continue disabled; the application is then terminated.
						t.TrySetCanceled ();
					});
				}
				NSRunningApplication.CurrentApplication.Terminate ();
			};
			return t.Task;
		}

		public override void ViewWillDisappear ()
		{
			// One-shot skip: clearing the flag here means a later ordinary exit still tears the
			// page down.
			if (GoingToShowErrorPage) {
				GoingToShowErrorPage = false;
				return;
			}
			ImageFrame.Image = null;
			// Detaches the illustration from its superview; ShowNormalControls only toggles Hidden
			// and never adds it back.
			ImageFrame.RemoveFromSuperviewWithoutNeedingDisplay ();
			InitialTaskStatusLabel.StringValue = string.Empty;
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			View.Controller = this;
			InitialTaskStatusLabel.StringValue = Catalog.GetString ("Initial tasks executing");
			ImageFrame.Image = MiscExtensions.GetNativeImage<NSImage> (MiscExtensions.GetImageResource ("illustration-vs"));
			ImageFrame.ImageScaling = NSImageScale.None;
			ErrorImageFrame.Image = MiscExtensions.GetNativeImage<NSImage> (MiscExtensions.GetImageResource ("slide-error-tall"));
			ErrorImageFrame.ImageScaling = NSImageScale.None;
			Chevron.Image = MiscExtensions.GetNativeImage<NSImage> (MiscExtensions.GetImageResource ("hero-chevron"));
			CancelButton.Title = Catalog.GetString ("Cancel");
			RetryButton.Title = Catalog.GetString ("Retry");
			QuitButton.Title = Catalog.GetString ("Quit");
			DetailsButton.Title = Catalog.GetString ("Details…");
			PageHeader.StringValue = Catalog.GetString ("Something went wrong…");
			Header.StringValue = Catalog.GetString ("We're sorry about that");
			Description.StringValue = Catalog.GetString ("Retry if your connection is unstable, or contact\nus if you think the problem is on our side.");
			Link.StringValue = Catalog.GetString ("Get Support");
			View.WantsLayer = true;
		}

		/// <summary>
		/// Runs each time the page is shown and again on Retry. It resets to the normal layout,
		/// locks navigation, and waits for the initial tasks before choosing between the error
		/// layout and DetectionComplete.
		/// </summary>
		public override async void Activated (bool returningFromErrorPage)
		{
			if (Owner == null)
				return;

			SwitchControlsToNormalMode ();

			Owner.DisableGoBack ();
			Owner.DisableContinue ();

			Spinner.StartAnimation (this);
			var tm = TasksManager.Instance;
			// Subscribed here and unsubscribed in the continuation below, so repeated activations
			// do not pile up handlers.
			tm.InitialTaskProgress += TaskManagerOnProgress;
			tm.Start ();
			var iis = InstallationState.Instance;
			// The blocking wait runs on a worker thread so the main thread stays free to animate
			// the spinner and update the status label.
			var waitingTask = Task.Factory.StartNew (_ => {
				using (ThreadWrapper.Get ()) {
					WaitForDetection (iis, tm);
				}
			}, iis.CancellationToken, TaskCreationOptions.PreferFairness).ContinueWith (t => {
				Owner.BeginInvokeOnMainThread (() => {
					Spinner.StopAnimation (this);
					InitialTaskStatusLabel.Hidden = true;
					tm.InitialTaskProgress -= TaskManagerOnProgress;
				});
			});
			// Passed to DetectionComplete as canContinue; false leaves Continue disabled.
			var showLicense = true;

			try {
				await waitingTask;
				if (iis.DetectionException == null && !iis.Failure) {
					// The licence is shown only when detection produced no exception and no
					// failure.
					await ShowLicenseModal ();
				}
			} catch (TaskCanceledException) {
				// Reached when the licence sheet's Quit cancels its task.
				showLicense = false;			
			}

			// Only a download failure keeps the user on this page with Retry. Any other failure or
			// detection exception goes to DetectionComplete, which opens the error page.
			if (iis.Failure && iis.FailureCause == InstallationFailureCause.Download) {
				SwitchControlsToErrorMode ();
			} else {
				await DetectionComplete (iis, showLicense);
			}
		}

		void CreateTrackingArea ()
		{
			var trackingOptions = NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.ActiveInKeyWindow | NSTrackingAreaOptions.CursorUpdate;
			// The controller owns the tracking area, so it receives MouseEntered, MouseExited and
			// CursorUpdate for the error image.
			var trackingArea = new NSTrackingArea (ErrorImageFrame.Bounds, trackingOptions, this, null);
			ErrorImageFrame.AddTrackingArea (trackingArea);
		}

		public override void CursorUpdate (NSEvent theEvent)
		{
			base.CursorUpdate (theEvent);
			// A pointing-hand cursor over the error image signals that clicking it opens support.
			ErrorImageFrame.AddCursorRect (ErrorImageFrame.Bounds, NSCursor.PointingHandCursor);
		}

		void RemoveTrackingAreas ()
		{
			// Called from ResetErrorState, so each return to the error layout starts with one
			// fresh area instead of stacking them.
			var areas = ErrorImageFrame.TrackingAreas ();
			foreach (var area in areas)
			{
				ErrorImageFrame.RemoveTrackingArea (area);
			}
		}

		public override void MouseEntered (NSEvent theEvent)
		{
			base.MouseEntered (theEvent);
			ErrorImageFrame.AddCursorRect (ErrorImageFrame.Bounds, NSCursor.PointingHandCursor);
		}

		public override void MouseExited (NSEvent theEvent)
		{
			base.MouseExited (theEvent);
			ErrorImageFrame.AddCursorRect (ErrorImageFrame.Bounds, NSCursor.ArrowCursor);
		}

		public bool AcceptsFirstMouse (NSEvent theEvent)
		{
			return true;
		}

		public override void MouseUp (NSEvent theEvent)
		{
			// Only left-button releases count, and only while the error layout is visible.
			if (theEvent.Type != NSEventType.LeftMouseUp || !isOnErrorSlide)
				return;

			// Convert the click to a point compatible with our error element's coordinate space
			var clickPoint = ErrorImageFrame.ConvertPointFromView (theEvent.LocationInWindow, View.Window.ContentView);

			// If the click was within our element send the user to the URL
			if (ErrorImageFrame.Bounds.Contains (clickPoint))
				new NSWorkspace().OpenUrl(new NSUrl(FWLink.Support));
		}

		bool RequiresWrapping(NSTextField textField)
		{
			var unconstrained = textField.AttributedStringValue.SizeForWidth (float.MaxValue, float.MaxValue);
			var constrained = textField.AttributedStringValue.SizeForWidth ((float)textField.Frame.Width, float.MaxValue);
			return (constrained.Height > unconstrained.Height);
		}

		public override void ViewDidLayout ()
		{
			base.ViewDidLayout ();
			// Refits the error header and description after each layout pass, using
			// DescriptionHeight and MIN_HEADER_FONT_SIZE.
			ProductSlide.AdjustSlideText (Header, Description, DescriptionHeight, MIN_HEADER_FONT_SIZE);
		}

		void ShowNormalControls(bool visible)
		{
			ImageFrame.Hidden = !visible;
			CancelButton.Hidden = !visible;
			InitialTaskStatusLabel.Hidden = !visible;
		}

		void ShowErrorControls(bool visible)
		{
			DetailsButton.Hidden = !visible;
			RetryButton.Hidden = !visible;
			QuitButton.Hidden = !visible;
			ErrorImageFrame.Hidden = !visible;
			PageHeader.Hidden = !visible;
			HeaderSeparator.Hidden = !visible;
			Header.Hidden = !visible;
			Description.Hidden = !visible;
			Chevron.Hidden = !visible;
			Link.Hidden = !visible;
		}

		void SwitchControlsToNormalMode ()
		{
			isOnErrorSlide = false;
			// Clearing the failure state first stops flags left from an earlier attempt from
			// routing this activation back to the error layout.
			ResetErrorState ();
			ShowErrorControls (false);
			ShowNormalControls (true);
		}

		void SwitchControlsToErrorMode ()
		{
			isOnErrorSlide = true;
			ShowNormalControls (false);
			ShowErrorControls (true);
			// Continue gives up the default-button role so that Return triggers Retry instead.
			Owner.UnsetContinueButtonDefault ();
			RetryButton.BecomeFirstResponder ();
			RetryButton.KeyEquivalent = "\r";
			RetryButton.Enabled = true;
			View.Window.MakeFirstResponder (RetryButton);
			CreateTrackingArea ();
		}

		void TaskManagerOnProgress (string message)
		{
			// Progress can arrive off the main thread, so the label update is posted
			// asynchronously to it.
			using (ThreadWrapper.Get ()) {
				BeginInvokeOnMainThread (() => {
					InitialTaskStatusLabel.StringValue = message;
				});
			}
		}

		public override void Deactivated ()
		{
			// Stops the spinner if the page is left while detection is still running.
			Spinner.StopAnimation (this);
		}

		void WaitForDetection (InstallationState iis, TasksManager tm)
		{
			Log.Debug ("Waiting for manifests to finish downloading.");

			// We need block here until we know for sure what to enable and disable on
			// page, and which pages to skip
			var task = tm.InitialTask;

			// A null or already-completed initial task means there is nothing to wait for.
			if (task != null && !task.IsCompleted) {
				tm.WaitForTask (task, "Initial");
			}
		}

		/// <summary>
		/// Enables Continue when allowed, then stops on cancellation. On any detection failure it
		/// opens the error page; otherwise it runs the Xcode check, enables product selection and
		/// advances.
		/// </summary>
		async Task DetectionComplete (InstallationState iis, bool canContinue)
		{
			Log.Debug ("Detection complete on the introduction page, determining the next steps.");
			if (canContinue) {
				Owner.EnableContinue ();
			}

			// Checked after Continue is enabled; a cancellation returns without changing page.
			if (iis.CancellationTokenSource.IsCancellationRequested)
				return;

			if (iis.DetectionException != null || iis.Failure) {
				Owner.ActivateErrorPage (true);
				return;
			}

			await EnableXcodeWarningIfNeeded ();

			// Product selection is enabled only after the awaited Xcode check has finished.
			Owner.EnablePage (WizardPages.ProductSelection);

			// You shouldn't be able to cancel after the target page page is activated.
			using (ThreadWrapper.Get ())
				Owner.InvokeOnMainThread (() => {
					CancelButton.Hidden = true;
				});

			Owner.ActivateNextPage ();
		}

		void Quit ()
		{
			NSRunningApplication.CurrentApplication.Terminate ();
		}

		void ResetErrorState ()
		{
			// Activated reads these shared flags after the wait. Left set, they would send a retry
			// straight back to the error layout.
			InstallationState.Instance.Failure = false;
			InstallationState.Instance.FailureCause = InstallationFailureCause.Unknown;
			Owner.HideErrors ();
			Owner.DisableQuit ();
			Owner.SetContinueButtonDefault ();
			RemoveTrackingAreas ();
		}

		#region Actions

		[Action ("OnLinkClicked:")]
		void OnLinkClicked (NSObject sender)
		{
		}

		[Action ("OnDetailsClicked:")]
		void OnDetailsClicked (NSObject sender)
		{
			// Set before ResetErrorState and the page switch so that ViewWillDisappear keeps this
			// page's content for the return.
			GoingToShowErrorPage = true;
			ResetErrorState ();
			Owner.ActivateErrorPage (false);
		}

		[Action ("OnQuitClicked:")]
		void OnQuitClicked (NSObject sender)
		{
			Quit ();
		}

		[Action ("OnCancelClicked:")]
		void OnCancelClicked (NSObject sender)
		{
			Quit ();
		}

		[Action ("OnRetryClicked:")]
		void OnRetryClicked (NSObject sender)
		{
			// Disabled so repeated clicks are ignored while the tasks re-run;
			// SwitchControlsToErrorMode enables it again if the retry fails.
			RetryButton.Enabled = false;
			ResetErrorState ();
			Activated (false);
		}
		#endregion
	}
}
