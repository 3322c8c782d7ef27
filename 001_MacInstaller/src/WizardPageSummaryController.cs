/*
 * Drives the installer's last page. On load it posts a success telemetry event, labels the launch
 * button, sets or hides the Xcode reminder and asks for the user's attention. The launch button
 * runs a background task that checks the stored IDE path, calls /usr/bin/open and posts any
 * failure to ErrorService. A continuation on the UI context then quits the installer, but only if
 * the background task set the shared canClose flag after a clean launch. Event args for a software
 * licence item and an empty registered view class sit alongside.
 */
using System;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using Microsoft.VisualStudio.Telemetry;
using Mono.Unix;
using Xamarin.Installer.Common;
using Xamarin.Web.Installer;
using static Xamarin.Web.Installer.Constants;
using Xamarin.Web.Installer.Reporting;
using static Xamarin.Web.Installer.Utilities;
using Xamarin.Web.Installer.Workflow;

namespace MacInstaller {
	using Installer = Xamarin.Web.Installer.Installer;
	
	[Register ("WizardPageSummaryController")]
	public class WizardPageSummaryController : WizardPageBaseController {
		/// <summary>
		/// Every construction path hands the same page id, bullet label and localized title to the
		/// base Initialize.
		/// </summary>
		public WizardPageSummaryController (IntPtr handle) : base (handle)
		{
			Initialize (WizardPages.Summary, BULLET_TEXT, title);
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public WizardPageSummaryController (NSCoder coder) : base (coder)
		{
			Initialize (WizardPages.Summary, BULLET_TEXT, title);
		}

		// Call to load from the XIB/NIB file
		public WizardPageSummaryController () : base ("WizardPageSummary", NSBundle.MainBundle)
		{
			Initialize (WizardPages.Summary, BULLET_TEXT, title);
		}

		const string BULLET_TEXT = "Summary";

		/// <summary>
		/// Localized once, when the type is first used, so every instance shares the same title.
		/// </summary>
		static readonly string title = Catalog.GetString ("Installation successful");

		[Outlet]
		NSButton LaunchMonoDevelopButton { get; set; }

		[Outlet]
		NSTextField NoXCodeReminder { get; set; }

		/// <summary>
		/// Each outlet is null-checked before disposal, so a second call does nothing.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (LaunchMonoDevelopButton != null) {
				LaunchMonoDevelopButton.Dispose ();
				LaunchMonoDevelopButton = null;
			}

			if (NoXCodeReminder != null) {
				NoXCodeReminder.Dispose ();
				NoXCodeReminder = null;
			}
		}

		// Shadows NSViewController.View
		public new WizardPageSummary View {
			get {
				return (WizardPageSummary)base.View;
			}
		}

		/// <summary>
		/// Written by the launch task on a background thread and read by its continuation on the UI
		/// context; it stays false unless open exits with 0.
		/// </summary>
		bool canClose;

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			// Reported each time the page's view loads from the nib.
			Analytics.session.PostOperation ("xamarininstaller/status/success", TelemetryResult.Success);

			LaunchMonoDevelopButton.Title = string.Format (Catalog.GetString ("Start {0}"), "Visual Studio for Mac");

			var state = InstallationState.Instance;
			// A met or absent requirement hides the reminder. IsNotInstalled asks the user to
			// install Xcode, and every other status, the licence not accepted among them, shows the
			// update text.
			if (state.XcodeRequirement == XcodeRequirementStatus.NotRequired || state.XcodeRequirement == XcodeRequirementStatus.InstalledCorrectVersion) {
				NoXCodeReminder.Hidden = true;
			} else {
				NoXCodeReminder.StringValue = state.XcodeRequirement == XcodeRequirementStatus.IsNotInstalled 
					? Catalog.GetString ("Friendly reminder to install Xcode.")
					: Catalog.GetString ("Friendly reminder to update Xcode.");
			}
			// Ask for user attention in case the user did not use the install button as the default responder
			NSApplication.SharedApplication.RequestUserAttention (NSRequestUserAttentionType.CriticalRequest);
		}

		public override void Activated (bool returningFromErrorPage)
		{
			// Completion is recorded whether or not the page is reached from the error page.
			InstallationState.Instance.AllStepsCompleted = true;
		}

		public override void BeforeContinue ()
		{
			// On this last page, continuing quits the installer.
			NSRunningApplication.CurrentApplication.Terminate ();
		}

		public override void AddedToOwner (MainWindowController owner)
		{
			// A null owner is ignored.
			if (owner != null)
				owner.EnableQuit ();
		}

		[Action ("LaunchMonoDevelopAction:")]
		void LaunchMonoDevelopAction (NSButton sender)
		{
			// If the installation token is cancelled before the task starts, the body never runs.
			// The continuation still runs and canClose stays false, so the app stays open.
			Task.Factory.StartNew (() => {
				using (ThreadWrapper.Get ()) {
					string appPath = InstallationState.Instance.MonoDevelopPath;
					string appName = InstallationState.Instance.MonoDevelopName;

					// Each failure path logs an error, posts a localized error and returns early,
					// leaving canClose false.
					if (string.IsNullOrEmpty (appPath)) {
						Log.Error ($"{appName} path not specified, cannot launch the IDE. Please launch Visual Studio for Mac manually.");
						ErrorService.Instance.Post (
							string.Format (Catalog.GetString ("{0} path not specified. Cannot launch the IDE."), appName),
							ErrorLocation.Installation);
						return;
					}

					// An application bundle is a directory, so the check uses Directory.Exists
					// rather than File.Exists.
					if (!System.IO.Directory.Exists (appPath)) {
						Log.Error ($"{appName} not found at '{appPath}', cannot launch the IDE. Please launch Visual Studio for Mac manually.");
						ErrorService.Instance.Post (
							string.Format (Catalog.GetString ("{0} not found."), appName),
							ErrorLocation.Installation,
							ex: null,
							detail: string.Format (Catalog.GetString ("{0} application bundle not found in '{1}'"), appName, appPath));
						return;
					}

					int exitCode = 0;
					var minVersion = new Version (10, 7, 0);
					// The -F flag is passed only on 10.7 and later, where open starts the app
					// fresh without restoring its saved windows.
					if (OSInformation.Version >= minVersion) {
						CommonUtilities.RunCommand ("/usr/bin/open", out exitCode, true, "-F", appPath);
					} else {
						CommonUtilities.RunCommand ("/usr/bin/open", out exitCode, true, appPath);
					}

					if (exitCode != 0) {
						Log.Error ($"Failed to launch {appName}. Please launch Visual Studio for Mac manually. Exit code: {exitCode}");
						ErrorService.Instance.Post (
							string.Format (Catalog.GetString ("{0} failed to start."), appName),
							ErrorLocation.Installation,
							ex: null,
							detail: string.Format (Catalog.GetString ("Exit code from /usr/bin/open was {0}"), exitCode));
					} else {
						canClose = true;
					}
				}
			}, InstallationState.Instance.CancellationToken, TaskCreationOptions.None, TaskScheduler.Current)
			.ContinueWith (t => {
				// Runs on the captured UI synchronization context, so Terminate is called from the
				// UI thread.
				if (canClose) {
					NSRunningApplication.CurrentApplication.Terminate ();
				}
			}, TaskScheduler.FromCurrentSynchronizationContext ());
		}
	}

	public class ShowLicenseEventArgs : EventArgs
	{
		public ShowLicenseEventArgs (Installer.ISoftwareItem item)
		{
			// A null item is rejected at construction, so SoftwareItem is never null.
			if (item == null) {
				throw new ArgumentNullException ("item");
			}

			SoftwareItem = item;
		}

		public Installer.ISoftwareItem SoftwareItem { get; private set; }
	}

	[Register("LicenseModal")]
	public class LicenseModal : NSView
	{
		public LicenseModal(IntPtr handle) : base(handle)
		{
			Initialize();
		}

		[Export("initWithCoder:")]
		public LicenseModal(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		void Initialize()
		{

		}
	}
}
