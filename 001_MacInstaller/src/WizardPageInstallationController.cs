/*
 * Runs the installation page of the wizard: it queues downloads for the chosen items, follows the
 * download service's events to update the labels and progress bar, and installs each item on a
 * background task. State is shared through the InstallationState.Instance singleton and the
 * isInProgress flag. StartDownloading subscribes the event handlers and FinalizeDownloading
 * removes them, so each run of the worker adds and removes them once. When the worker ends,
 * InstallationComplete runs on the main thread. On failure it shows the error slide and sets the
 * Retry state, and RetryOperations starts the cycle again; on success it moves to the next page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

using Foundation;
using AppKit;
using CoreAnimation;
using CoreImage;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Reporting;
using Xamarin.Web.Installer.Installer;

using Mono.Unix;

namespace MacInstaller {
	[Register ("WizardPageInstallationController")]
	public class WizardPageInstallationController : WizardPageBaseController {
		/// <summary>
		/// Once downloads have ended and installation goes on, the status line gets " (still
		/// going…)" appended if this much time passes without the timer being canceled.
		/// </summary>
		static readonly TimeSpan STILL_GOING_DELAY = TimeSpan.FromMinutes (3);
		/// <summary>
		/// Wait after a network failure before the failed downloads are queued again.
		/// </summary>
		static readonly TimeSpan RETRY_DOWNLOAD_WHILE_INSTALLING_DELAY = TimeSpan.FromMinutes (0.5);
		/// <summary>
		/// Static, so it is shared by every instance. DownloadEndHandler replaces it with each new
		/// timer; ShowErrorSlide and InstallationComplete cancel it.
		/// </summary>
		static CancellationTokenSource stillGoingCancellationTokenSource = new CancellationTokenSource ();

		static readonly string title = Catalog.GetString ("Downloading and installing…");

		/// <summary>
		/// The attempt counter starts at 1, so an item gets attempts 1, 2 and 3 at most.
		/// </summary>
		const long MAX_INSTALLATION_TRIES = 3;

		/// <summary>
		/// Starts with no placeholders. DownloadStartHandler replaces it with a plural format whose
		/// {0} and {1} GetCurrentProgressText fills with the remaining amount and unit.
		/// </summary>
		string downloadComponentsFormatString = Catalog.GetString ("Download components");
		string installingComponentsString = Catalog.GetString ("Installing components");
		string installingComponentFormatString = Catalog.GetString ("Installing {0}…");
		/// <summary>
		/// Holds the status text from before a failure, so RetryOperations can put it back.
		/// </summary>
		string previousActionText = string.Empty;

		/// <summary>
		/// Download progress is remapped from 0–100 into MIN..MAX on the bar.
		/// SetDownloadProgressToFinalStage later jumps the bar straight to 100.
		/// </summary>
		static double MIN_PROGRESS_VALUE = 2;
		static double MAX_PROGRESS_VALUE = 75;

		/// <summary>
		/// Put on the progress bar's layer while the error slide shows. It only takes effect
		/// because AwakeFromNib turns on LayerUsesCoreImageFilters.
		/// </summary>
		static CIFilter [] BWFilters = new CIFilter [] { new CIColorControls () { Saturation = 0.0f, Brightness = 0.0f, Contrast = 1.0f } };

		ProductSlidesController productSlidesController;
		/// <summary>
		/// Reassigned for each item inside InstallationWorker, and it captures that item's attempt
		/// counter.
		/// </summary>
		Func<ISoftwareItem, bool> checkRetry;
		/// <summary>
		/// Set to true on the worker thread when the task begins and cleared by
		/// FinalizeDownloading. ProcessSoftwareItems will not start a second worker while it is
		/// true, and DownloadEndHandler ignores events while it is false.
		/// </summary>
		bool isInProgress;

		#region Constructors

		// Called when created from unmanaged code
		public WizardPageInstallationController (IntPtr handle) : base (handle)
		{
			Initialize (WizardPages.Installation, null, title);
		}
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public WizardPageInstallationController (NSCoder coder) : base (coder)
		{
			Initialize (WizardPages.Installation, null, title);
		}
		// Call to load from the XIB/NIB file
		public WizardPageInstallationController () : base ("WizardPageInstallation", NSBundle.MainBundle)
		{
			Initialize (WizardPages.Installation, null, title);
		}
		//strongly typed view accessor
		public new WizardPageInstallation View {
			get {
				return (WizardPageInstallation)base.View;
			}
		}
		#endregion

		[Outlet]
		NSTextField CurrentAction { get; set; }

		[Outlet]
		NSTextField DownloadProgress { get; set; }

		[Outlet]
		NSTextField DownloadPercents { get; set; }

		[Outlet]
		NSView Slides { get; set; }

		[Outlet]
		NSProgressIndicator Progress { get; set; }

		[Outlet]
		NSTextField InstallationLabel { get; set; }

		[Outlet]
		NSBox VerticalLine1 { get; set; }

		[Outlet]
		NSBox VerticalLine2 { get; set; }

		/// <summary>
		/// Disposes each designer outlet that is set and nulls it, so a second call does nothing.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (CurrentAction != null) {
				CurrentAction.Dispose ();
				CurrentAction = null;
			}
			if (DownloadProgress != null) {
				DownloadProgress.Dispose ();
				DownloadProgress = null;
			}
			if (DownloadPercents != null) {
				DownloadPercents.Dispose ();
				DownloadPercents = null;
			}
			if (Slides != null) {
				Slides.Dispose ();
				Slides = null;
			}
			if (Progress != null) {
				Progress.Dispose ();
				Progress = null;
			}
			if (InstallationLabel != null) {
				InstallationLabel.Dispose ();
				InstallationLabel = null;
			}
			if (VerticalLine1 != null) {
				VerticalLine1.Dispose ();
				VerticalLine1 = null;
			}
			if (VerticalLine2 != null) {
				VerticalLine2.Dispose ();
				VerticalLine2 = null;
			}
		}

		/// <summary>
		/// False until InitializeSlides has created the slides controller.
		/// </summary>
		public bool IsOnErrorSlide {
			get {
				if (productSlidesController == null)
					return false;

				return productSlidesController.IsOnErrorSlide;
			}
		}

		/// <summary>
		/// None after Initialize and RetryOperations, Cancel while installing, Retry on the error
		/// slide, Next after success.
		/// </summary>
		public ContinueButtonStates ContinueButtonState { get; private set; }

		public enum ContinueButtonStates {
			None,
			Cancel,
			Next,
			Retry
		};

		public void SetProgressStyleDisabled ()
		{
			Progress.Layer.Filters = BWFilters;
		}

		public void SetProgressStyleEnabled ()
		{
			Progress.Layer.Filters = new CIFilter [0];
		}

		/// <summary>
		/// The still-going timer is canceled first so it cannot append text to the failure status.
		/// Setting Failure makes SelectNextPage return InstallationFailure. This needs
		/// productSlidesController, so InitializeSlides must already have run.
		/// </summary>
		public void ShowErrorSlide ()
		{
			if (stillGoingCancellationTokenSource != null && !stillGoingCancellationTokenSource.IsCancellationRequested)
				stillGoingCancellationTokenSource.Cancel ();
			InstallationState.Instance.Failure = true;
			SetProgressStyleDisabled ();
			productSlidesController.ShowErrorSlide ();
			ContinueButtonState = ContinueButtonStates.Retry;
			Owner.EnableContinue ();
			AppDelegate.Instance.ConfirmExit = false;
		}

		/// <summary>
		/// Restores the normal look and the Cancel state; ProcessSoftwareItems calls this at the
		/// start of each run.
		/// </summary>
		void HideErrorSlide ()
		{
			SetProgressStyleEnabled ();
			productSlidesController.HideErrorSlide ();
			ContinueButtonState = ContinueButtonStates.Cancel;
			Owner.EnableContinue ();
		}

		/// <summary>
		/// Clears the placeholders and sets the starting text, with the bar at MIN_PROGRESS_VALUE.
		/// The layer settings at the end are needed for the Filters assignments in
		/// SetProgressStyleDisabled and SetProgressStyleEnabled.
		/// </summary>
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			
			var cell = CurrentAction.Cell;
			if (cell != null)
				cell.PlaceholderString = string.Empty;

			cell = DownloadProgress.Cell;
			if (cell != null)
				cell.PlaceholderString = string.Empty;

			UpdateCurrentItemStatus (Catalog.GetString ("Preparing to download…"));
			InstallationLabel.StringValue = Catalog.GetString ("Installation");
			DownloadProgress.StringValue = downloadComponentsFormatString;
			Progress.DoubleValue = MIN_PROGRESS_VALUE;
			DownloadPercents.StringValue = "0%";

			Progress.WantsLayer = true;
			Progress.LayerUsesCoreImageFilters = true;
		}

		protected override void Initialize (WizardPages kind, string bulletText, string pageTitle)
		{
			base.Initialize (kind, bulletText, pageTitle);

			ContinueButtonState = ContinueButtonStates.None;
		}
		
		/// <summary>
		/// Coming back from the error page only shows the error slide again and starts nothing.
		/// Otherwise the order matters: items are queued before StartDownloading, and the handlers
		/// are subscribed before downloads start. Slides are built before ProcessSoftwareItems
		/// because its HideErrorSlide call uses productSlidesController.
		/// </summary>
		public override void Activated (bool returningFromErrorPage)
		{
			if (returningFromErrorPage) {
				ShowErrorSlide ();
				return;
			}
			
			ContinueButtonState = ContinueButtonStates.Cancel;
			Owner.ShowBottomLabel ();

			Log.Info ("Enqueueuing and starting downloads.");
			EnqueueSoftwareItems ();
			StartDownloading (true);
			InitializeSlides ();
			ProcessSoftwareItems ();
		}

		public override void Deactivated ()
		{
			base.Deactivated ();
			AppDelegate.Instance.ConfirmExit = false;
		}

		public override WizardPages SelectNextPage ()
		{
			if (InstallationState.Instance.Failure)
				return WizardPages.InstallationFailure;

			return WizardPages.Unknown;
		}

		/// <summary>
		/// Clears the download failure, resets the buttons, and gets a fresh cancellation token
		/// before ProcessSoftwareItems hands that token to the new task. Only items whose download
		/// is missing or failed are queued again. StartDownloading resubscribes the handlers that
		/// FinalizeDownloading removed.
		/// </summary>
		public void RetryOperations ()
		{
			InstallationState.Instance.DownloadFailure = false;
			if (Owner != null) {
				Owner.DisableContinue ();
				Owner.HideErrors ();
				Owner.ShowBottomLabel ();
				Owner.ActivateInstallationNormalButtons ();
				ContinueButtonState = ContinueButtonStates.None;
			}
			InstallationState.Instance.ResetCancellationToken ();

			EnqueueSoftwareItems ();
			StartDownloading (false);
			// The status restore and the new worker start are posted to the main thread, because
			// both touch outlets.
			using (ThreadWrapper.Get ()) {
				BeginInvokeOnMainThread (() => {
					UpdateCurrentItemStatus (previousActionText);
					ProcessSoftwareItems ();
				});
			}
		}

		public void Cancel ()
		{
			NSApplication.SharedApplication.Terminate (this);
		}

		/// <summary>
		/// Going back from the error slide ends the app instead of changing page.
		/// </summary>
		public override WizardPages SelectPreviousPage ()
		{
			if (productSlidesController.IsOnErrorSlide) {
				NSRunningApplication.CurrentApplication.Terminate ();
				return WizardPages.Unknown;
			}
			return GetReturnPage ();
		}

		/// <summary>
		/// The bar's range is fixed at 0–100. Visible starts it at MIN_PROGRESS_VALUE, and hidden
		/// sets it to 100. The text labels are cleared in both cases.
		/// </summary>
		void SetDownloadProgressVisibility (bool visible)
		{
			Progress.MinValue = 0.0;
			Progress.MaxValue = 100.0;
			Progress.DoubleValue = visible ? MIN_PROGRESS_VALUE : 100.0;
			Progress.Hidden = !visible;

			DownloadProgress.StringValue = string.Empty;
			DownloadProgress.Hidden = !visible;

			DownloadPercents.StringValue = string.Empty;
			DownloadPercents.Hidden = !visible;

			InstallationLabel.Hidden = !visible;
			VerticalLine1.Hidden = !visible;
			VerticalLine2.Hidden = !visible;
		}

		/// <summary>
		/// Downloads are done, so the bar is filled and made indeterminate while installation goes
		/// on, and the percent label is hidden.
		/// </summary>
		void SetDownloadProgressToFinalStage ()
		{
			DownloadProgress.StringValue = installingComponentsString;
			DownloadPercents.StringValue = "100%";
			DownloadPercents.Hidden = true;
			Progress.DoubleValue = 100.0;
			Progress.Indeterminate = true;
			Progress.UsesThreadedAnimation = true;
			Progress.StartAnimation (null);
		}

		/// <summary>
		/// Keeps items that need install and are either not selectable or are selected.
		/// EnqueueSoftwareItems instead requires SelectedForInstallation for every item. The slides
		/// controller is built only once; later calls leave it as it is.
		/// </summary>
		void InitializeSlides ()
		{
			var softwareItems = new List<ISoftwareItem> ();
			foreach (var kvp in InstallationState.Instance.SoftwareItems) {
				var item = kvp.Value;
				
				if (item == null)
					continue;

				if (!item.NeedsInstall)
					continue;

				if (item.IsSelectable && !item.SelectedForInstallation)
					continue;

				softwareItems.Add (item);
			}

			if (productSlidesController == null) {
				// Clears whatever the Slides container holds before the slides view is added.
				foreach (var subview in Slides.Subviews)
					subview.RemoveFromSuperview ();

				productSlidesController = new ProductSlidesController (softwareItems);
				Slides.AddSubview (productSlidesController.View);
			}
		}

		/// <summary>
		/// Queues selected items that need install and have no download yet or a finished, failed
		/// one. Items still downloading or already downloaded are left alone. ToList materializes
		/// the set before EnqueueDownloads runs for each item.
		/// </summary>
		void EnqueueSoftwareItems ()
		{
			var installationState = InstallationState.Instance;
			installationState.SoftwareItems
					.Where (kvp => kvp.Value != null && kvp.Value.SelectedForInstallation && kvp.Value.NeedsInstall)
					.Select (kvp => kvp.Value)
					.Where (item => item.DownloadItem == null || (item.DownloadItem.DownloadFinished && !item.DownloadItem.DownloadSuccessful))
					.ToList ()
					.ForEach (item => {
						Log.Debug ("Enqueueuing downloads for " + item.Name);
						item.EnqueueDownloads ();
					});
		}

		/// <summary>
		/// Adds the handlers on every call; FinalizeDownloading removes them after each run.
		/// </summary>
		void StartDownloading (bool isFirstTime)
		{
			var ds = TasksManager.Instance.DownloadService;
			ds.ProgressUpdate += DownloadProgressHandler;
			ds.DownloadStart += DownloadStartHandler;
			ds.DownloadEnd += DownloadEndHandler;
			TasksManager.Instance.StartDownloads (isFirstTime);
		}

		void FinalizeDownloading ()
		{
			isInProgress = false;

			var ds = TasksManager.Instance.DownloadService;
			if (ds == null)
				return;
			ds.ProgressUpdate -= DownloadProgressHandler;
			ds.DownloadStart -= DownloadStartHandler;
			ds.DownloadEnd -= DownloadEndHandler;
		}

		/// <summary>
		/// Resets Failure and ErrorContext and hides the error slide, even when it then returns
		/// early because a worker is already running.
		/// </summary>
		void ProcessSoftwareItems ()
		{
			Log.Info ("Installation of software items is starting.");
			AppDelegate.Instance.ConfirmExit = true;
			var installationState = InstallationState.Instance;
			installationState.Failure = false;
			installationState.ErrorContext = null;
			HideErrorSlide ();

			var ds = TasksManager.Instance.DownloadService;
			
			if (ds.InProgress)
				SetDownloadProgressVisibility (true);

			if (isInProgress) {
				Log.Debug ("ProcessSoftwareItems -> Installation is already in progress, exiting");
				return;
			}

			LogSoftwareItemsStatus ();

			// The continuation has no options that depend on the outcome, so it also runs after
			// the worker throws. Both tasks take the installation cancellation token, so a token
			// canceled before they start keeps InstallationComplete from running.
			Task.Factory.StartNew (t => {
				using (ThreadWrapper.Get ()) {
					Log.Debug ("Starting installation task.");
					isInProgress = true;
					InstallationWorker ();
				}
			}, installationState.CancellationToken, TaskCreationOptions.PreferFairness | TaskCreationOptions.AttachedToParent)
							.ContinueWith (t => {
								using (ThreadWrapper.Get ()) {
									Log.Debug ("Starting installation complete task.");
									BeginInvokeOnMainThread (() => InstallationComplete ());
								}
							}, installationState.CancellationToken, TaskContinuationOptions.PreferFairness | TaskContinuationOptions.LongRunning, TaskScheduler.Current);
		}

		/// <summary>
		/// Runs its logic on the main thread and ignores events when no worker is running. On a
		/// network failure it waits RETRY_DOWNLOAD_WHILE_INSTALLING_DELAY and then queues the
		/// failed downloads again. Otherwise it switches the bar to the final stage and restarts
		/// the still-going timer.
		/// </summary>
		void DownloadEndHandler (object sender, DownloadServiceProgressUpdateEventArgs args)
		{
			using (ThreadWrapper.Get ()) {
				BeginInvokeOnMainThread (() => {

					if (!isInProgress) {
						return;
					}

					if (InstallationState.Instance.DownloadFailure) {
						UpdateCurrentItemStatus (Catalog.GetString ("Network failure. Reconnecting..."));
						// A ContinueWith with no token runs even if the delay is canceled, so the
						// checks on DownloadFailure and isInProgress decide whether anything is
						// queued. This runs off the main thread.
						Task.Delay (RETRY_DOWNLOAD_WHILE_INSTALLING_DELAY, InstallationState.Instance.CancellationToken).ContinueWith (task => {
							if (InstallationState.Instance.DownloadFailure && isInProgress) {
								EnqueueSoftwareItems ();
							}
						});
					} else if (!InstallationState.Instance.Failure) {
						UpdateCurrentItemStatus (Catalog.GetString ("Finishing installation…"));
						SetDownloadProgressToFinalStage ();
						// The earlier timer is canceled before the field is replaced, so an older
						// timer cannot append its text.
						if (stillGoingCancellationTokenSource != null && !stillGoingCancellationTokenSource.IsCancellationRequested) {
							stillGoingCancellationTokenSource.Cancel ();
						}
						stillGoingCancellationTokenSource = new CancellationTokenSource ();
						Task.Delay (STILL_GOING_DELAY, stillGoingCancellationTokenSource.Token).ContinueWith ((task) => {
							using (ThreadWrapper.Get ()) {
								BeginInvokeOnMainThread (() => {
									// The continuation runs whether the delay finished or was
									// canceled, so this check does the suppressing. It checks this
									// timer's own delay, not whichever source is current when it runs.
									if (!task.IsCanceled) {
										string stillGoingString = Catalog.GetString (" (still going…)");
										// Keeps the suffix from being appended twice.
										if (!CurrentAction.StringValue.Contains (stillGoingString)) {
											UpdateCurrentItemStatus (CurrentAction.StringValue + stillGoingString);
										}
									}
								});
							}
						});
					}
				});
			}
		}

		/// <summary>
		/// Builds the plural format from the count of components to download. The continue button
		/// is enabled here so the user can cancel during downloads.
		/// </summary>
		void DownloadStartHandler (object sender, DownloadServiceProgressUpdateEventArgs args)
		{
			using (ThreadWrapper.Get ()) {
				BeginInvokeOnMainThread (() => {
					downloadComponentsFormatString = Catalog.GetPluralString ("Download component – {0} {1} left", "Download components – {0} {1} left", DownloadService.Instance.TotalComponentsToDownloadCount);
					SetDownloadProgressVisibility (true);
					Owner.EnableContinue ();
				});
			}
		}

		/// <summary>
		/// The percent is computed on the caller's thread and clamped before it is posted. NaN,
		/// infinite or negative values become 0, and anything above 100 becomes 100; for example,
		/// 104.2 becomes 100.
		/// </summary>
		void DownloadProgressHandler (object sender, DownloadServiceProgressUpdateEventArgs args)
		{
			using (ThreadWrapper.Get ()) {
				double percent = Xamarin.Web.Installer.Utilities.CalculatePercent (args.Downloaded, args.TotalToDownload);
				if (double.IsNaN (percent) || double.IsInfinity (percent) || percent < 0)
					percent = 0;
				if (percent > 100)
					percent = 100;
				
				BeginInvokeOnMainThread (() => {
					// After a failure the failure text and grey bar are left as they are.
					if (InstallationState.Instance.Failure)
						return;
					
					// Rounds for the label, so 37.6 shows as "38%".
					DownloadPercents.StringValue = string.Format ("{0}%", Math.Round (percent));
					DownloadProgress.StringValue = GetCurrentProgressText (args);
					percent = Utilities.Remap (percent, 0, 100, MIN_PROGRESS_VALUE, MAX_PROGRESS_VALUE);
					// The bar only takes a remapped value that lies inside its current range.
					if (percent >= Progress.MinValue && percent <= Progress.MaxValue)
						Progress.DoubleValue = percent;
					UpdateCurrentItemStatus (GetCurrentStatusText (args));
				});
			}
		}

		/// <summary>
		/// Runs on the background task. It skips items that need no install or already succeeded,
		/// so a retry only processes items that have not succeeded. Each item gets up to
		/// MAX_INSTALLATION_TRIES attempts, and the first item that fails for good ends the loop,
		/// so later items are not attempted.
		/// </summary>
		void InstallationWorker ()
		{
			Log.Info ("Background installation worker called.");
			var iis = InstallationState.Instance;

			bool itemInstalled = false;
			int progress, progressSoFar = 0;
			string itemName = null;
			ISoftwareItem softwareItem;
			bool retry = false;
			int counter;
			// Integer division: with 3 installations each item adds 33.
			int percentPerIteration = 100 / (int)iis.NumberOfInstallations;
			Log.Info ("Processing software items");
			foreach (var kvp in iis.SoftwareItems) {
				softwareItem = kvp.Value;
				if (softwareItem == null)
					continue;

				// && binds tighter than ||, so an item is skipped if it needs no install, or if it
				// has completed and did not fail.
				if (!softwareItem.NeedsInstall || softwareItem.InstallationCompleted && !softwareItem.InstallationFailed) {
					Log.Info ("Skipping installation of software item '{0}'", softwareItem.Name);
					continue;
				}

				softwareItem.InstallationCompleted = false;
				softwareItem.InstallationFailed = false;

				itemName = softwareItem.Name;
				counter = 1;
				List<Exception> installationExceptions = null;
				Log.Info ("Installing software item '{0}'", softwareItem.Name);
				// Collects each exception so the final error report can carry all of them.
				Action<Exception, ISoftwareItem> logException = (ex, item) => {
					Xamarin.Web.Installer.Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Unknown, null, true);
					Log.Exception ("Installation of software item '{0}' failed with exception.", ex, item.Name);
					Log.Info (string.Format ("Please run the installer again, and file a bug: {0}", Constants.FWLink.BugReport));
					if (installationExceptions == null)
						installationExceptions = new List<Exception> ();
					installationExceptions.Add (ex);
				};
				// Allows another attempt while counter is below 3. At the third attempt it marks
				// the item and the whole run as failed.
				checkRetry = (item) => {
					if (counter >= MAX_INSTALLATION_TRIES) {
						item.InstallationFailed = true;
						iis.Failure = true;
						return false;
					}
					return true;
				};
				
				// Trace when Install returns false every time: retry stays true, counter goes
				// 1→2→3→4, and the loop exits with itemInstalled false. When a third exception
				// occurs, checkRetry returns false and the loop breaks.
				while (counter <= MAX_INSTALLATION_TRIES) {
					// Attached for each attempt and detached in finally, so only one subscription
					// exists at a time.
					softwareItem.InstallationStart += InstallationStarted;
					retry = false;
					try {
						softwareItem.InstallationCompleted = false;
						softwareItem.InstallationFailed = false;
						itemInstalled = softwareItem.Install ((uint)counter);
						softwareItem.InstallationFailed = retry = !itemInstalled;

						if (itemInstalled)
							Log.Info ("Software item '{0}' installed successfully.", itemName);
						else {
							Log.Error ("Software item '{0}' not installed.", itemName);
							Log.Info (string.Format ("Please run the installer again, and file a bug: {0}", Constants.FWLink.BugReport));
						}
						
						if (!itemInstalled) {
							Xamarin.Web.Installer.Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Unknown, null, true);
							iis.Failure = true;
						} else {
							Xamarin.Web.Installer.Utilities.LogStatus (InstallationStatus.Successful, InstallationFailureCause.Unknown, null, true);
							iis.ErrorContext = null;
							iis.Failure = false;
							break;
						}
					} catch (InstallException ex) {
						logException (ex, softwareItem);
						// A user cancel is never retried and marks the run as failed straight
						// away.
						if (ex.UserCanceledOperation) {
							Log.Info ("User canceled installation of software item '{0}'. Will not retry automatically.", softwareItem.Name);
							Log.Info ("To install this item, please run the installer again");
							itemInstalled = retry = false;
							softwareItem.InstallationFailed = true;
							iis.Failure = true;
						} else {
							bool retryable = checkRetry (softwareItem);
							if (retryable) {
								retry = true;
							} else {
								itemInstalled = false;
							}
						}
					} catch (Exception ex) {
						logException (ex, softwareItem);
						bool retryable = checkRetry (softwareItem);
						if (retryable) {
							retry = true;
						} else {
							itemInstalled = false;
						}
					} finally {
						// Set even on failure; InstallationFailed tells the two outcomes apart on
						// the next pass.
						softwareItem.InstallationCompleted = true;
						softwareItem.InstallationStart -= InstallationStarted;
					}
					if (retry) {
						counter++;
						Log.Info ("Retrying installation (attempt #{0}, {1} to go)", counter, (MAX_INSTALLATION_TRIES - counter));
					} else
						break;
				}

				// One collected exception is passed through as it is, several are wrapped in an
				// AggregateException, and none gives null. The error is posted with the final
				// counter.
				if (!itemInstalled) {
					Xamarin.Web.Installer.Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Unknown, null, true);
					var installationException = installationExceptions != null && installationExceptions.Count > 0 ? (installationExceptions.Count == 1 ? installationExceptions [0] : new AggregateException ("Some installation errors are present.", installationExceptions.ToArray ())) : null;
					ErrorService.Instance.Post (GetItemErrorSummary (softwareItem, installationException, counter), ErrorLocation.Retryable, installationException);
					break;
				}
				
				Xamarin.Web.Installer.Utilities.LogStatus (InstallationStatus.Successful, InstallationFailureCause.Unknown, null, true);

				// The running total is capped at 100.
				progress = progressSoFar + percentPerIteration;
				progressSoFar = progress;
				if (progressSoFar > 100)
					progressSoFar = 100;
			}
		}
		
		/// <summary>
		/// Runs on the main thread. It cancels the still-going timer and removes the download
		/// handlers, which also clears isInProgress, before it chooses between the error slide and
		/// the next page.
		/// </summary>
		void InstallationComplete ()
		{
			Log.Info ("Background installation worker completed.");

			if (stillGoingCancellationTokenSource != null && !stillGoingCancellationTokenSource.IsCancellationRequested) {
				stillGoingCancellationTokenSource.Cancel ();
			}

			FinalizeDownloading();
			
			if (InstallationState.Instance.Failure) {
				Log.Info ("Installation completed with failure");
				Log.Info (string.Format("Please run the installer again, and file a bug: {0}", Constants.FWLink.BugReport));
				Xamarin.Web.Installer.Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Unknown, null, true);
				if (CurrentAction != null) {
					// Saved before the failure message overwrites the status, so RetryOperations
					// can restore it.
					previousActionText = CurrentAction.StringValue;
					UpdateCurrentItemStatusWithFailure ();
				}
				ShowErrorSlide ();
			} else {
				SetDownloadProgressVisibility (false);
				Log.Info ("Installation completed successfully");
				UpdateCurrentItemStatus (Catalog.GetString ("Installation successful."));
				Xamarin.Web.Installer.Utilities.LogStatus (InstallationStatus.Successful, InstallationFailureCause.Unknown, null, true);
				if (Owner != null) {
					ContinueButtonState = ContinueButtonStates.Next;
					Owner.HideBottomLabel ();
					Owner.ActivateNextPage ();
				}
			}
		}

		/// <summary>
		/// Raised on the worker thread with the item as sender, so the label update is posted to
		/// the main thread.
		/// </summary>
		void InstallationStarted (object sender, EventArgs e)
		{
			using (ThreadWrapper.Get ()) {
				BeginInvokeOnMainThread (() => {
					DownloadProgress.StringValue = string.Format (installingComponentFormatString, ((ISoftwareItem)sender).Name);
				});
			}
		}
		
		void UpdateCurrentItemStatus (string statusMessage)
		{
			CurrentAction.StringValue = statusMessage;
		}

		/// <summary>
		/// When a download failure is flagged, it names the first failed item's download if one is
		/// found, and otherwise uses a general download message.
		/// </summary>
		void UpdateCurrentItemStatusWithFailure ()
		{
			string statusMessage;
			if (InstallationState.Instance.DownloadFailure) {
				var item = GetFirstFailedDownloadItem ();
				statusMessage = item != null ? string.Format (Catalog.GetString ("Could not download {0}"), item.ClientName) : Catalog.GetString ("Download failure.");
			} else {
				statusMessage = Catalog.GetString ("Installation failed.");
			}
			UpdateCurrentItemStatus (statusMessage);
		}

		/// <summary>
		/// Returns the download of the first item, in dictionary order, that has a download item
		/// and failed to install; null if there is none.
		/// </summary>
		DownloadServiceWorkItem GetFirstFailedDownloadItem ()
		{
			var wi = InstallationState.Instance.SoftwareItems
				.Where (kvp => kvp.Value != null && kvp.Value.DownloadItem != null)
				.Select (kvp => kvp.Value)
				.FirstOrDefault (si => si.InstallationFailed);
			
			return wi == null ? null : wi.DownloadItem;
		}

		/// <summary>
		/// Uses ErrorContext.ReturnToPage only when its runtime type is exactly WizardPages, and
		/// maps ErrorPage to Unknown so going back never lands on the error page.
		/// </summary>
		WizardPages GetReturnPage ()
		{
			var ec = InstallationState.Instance.ErrorContext;
			WizardPages returnPage = WizardPages.Unknown;
			if (ec != null && ec.ReturnToPage != null && ec.ReturnToPage.GetType () == typeof(WizardPages)) {
				returnPage = (WizardPages)ec.ReturnToPage;
				if (returnPage == WizardPages.ErrorPage)
					returnPage = WizardPages.Unknown;
			}
			return returnPage;
		}
		
		/// <summary>
		/// Example: counter 1 with an IOException gives "X installation failed with exception
		/// 'System.IO.IOException'". At counter 3 the arguments are name, type and 3, so "(Attempt
		/// #3)" is added. For an AggregateException the type is not added, so the counter fills
		/// {1}.
		/// </summary>
		string GetItemErrorSummary (ISoftwareItem softwareItem, Exception e, int counter)
		{
			string summary;
			if (e != null) {
				string tmpl;
				var first = counter <= 1;
				var args = new List<object> () { softwareItem.Name };
				if (e is AggregateException) {
					tmpl = first ?
						Catalog.GetString ("{0} installation failed with more than one exception") :
						Catalog.GetString ("{0} installation failed with more than one exception (Attempt #{1})");
				} else {
					tmpl = first ?
						Catalog.GetString ("{0} installation failed with exception '{1}'") :
						Catalog.GetString ("{0} installation failed with exception '{1}' (Attempt #{2})");
					args.Add (e.GetType ());
				}

				if (!first)
					args.Add (counter);

				summary = string.Format (tmpl, args.ToArray ());
			} else
				summary = string.Format (counter <= 1 ? Catalog.GetString ("An error has occurred") : Catalog.GetString ("An error has occurred (Attempt #{0}"), counter);

			return summary;
		}

		/// <summary>
		/// The status text depends on the operation kind, and any other kind falls back to a
		/// generic downloading message. FormatSpeed splits the speed into a number and a unit for
		/// display.
		/// </summary>
		string GetCurrentStatusText (DownloadServiceProgressUpdateEventArgs args)
		{
			switch (args.Operation) {
				case DownloadServiceOperationKind.Starting:
					return string.Format (Catalog.GetString ("Preparing to download {0}…"), args.Item.ClientName);
				case DownloadServiceOperationKind.Downloading:
					decimal speed;
					string uom;
					Xamarin.Web.Installer.Utilities.FormatSpeed (args.Speed, out speed, out uom);
					return string.Format (Catalog.GetString ("Downloading {0}… {1} {2}"), args.Item.ClientName, speed, uom);
				case DownloadServiceOperationKind.Verifying:
					return string.Format (Catalog.GetString ("Verifying {0} package…"), args.Item.ClientName);
			}
			return Catalog.GetString ("Downloading components…");
		}

		/// <summary>
		/// The remaining amount is TotalToDownload minus Downloaded, split by FormatSize into an
		/// amount and a unit for the format's {0} and {1}. If more has been downloaded than the
		/// total, the plain label is used instead.
		/// </summary>
		string GetCurrentProgressText (DownloadServiceProgressUpdateEventArgs args)
		{
			if (args.TotalToDownload >= args.Downloaded) {
				decimal remainingAmount;
				string remainingUom;
				Xamarin.Web.Installer.Utilities.FormatSize (args.TotalToDownload - args.Downloaded, out remainingAmount, out remainingUom);
				return string.Format (downloadComponentsFormatString, remainingAmount, remainingUom);
			}
			return Catalog.GetString ("Download components");
		}

		/// <summary>
		/// Only logs; it changes no state. It follows the same skip rule as InstallationWorker.
		/// </summary>
		void LogSoftwareItemsStatus ()
		{
			var iis = InstallationState.Instance;
			foreach (var kvp in iis.SoftwareItems) {
				if (kvp.Value == null)
					continue;

				var item = kvp.Value;
				Log.Debug ("Checking software item '{0}'", item.Name);
				if (!item.NeedsInstall) {
					Log.Info ("Software item '{0}' does not need to be installed", item.Name);
					continue;
				}

				if (item.InstallationCompleted) {
					if (item.InstallationFailed) {
						Log.Error ("Component '{0}' installation was attempted and failed. Will try again.", item.Name);
					} else {
						Log.Info ("Component '{0}' installation was attempted and succeeded. Skipping it this time.", item.Name);
						continue;
					}
				}
			}
		}
	}
}
