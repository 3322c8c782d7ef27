/*
 * Runs the configuration page, which shows each visible user interaction from the installation
 * state one at a time in a placeholder view. Activated rebuilds the list, subscribes busy events
 * that disable and enable Continue, and shows the first reachable interaction. Continue and Go
 * Back both go through InteractWithUser, which will not move while the shown interaction is
 * incomplete and skips ones the user cannot see or will not install. Only once the list is
 * exhausted does SelectNextPage unsubscribe the busy handlers, enqueue downloads and pick the next
 * page.
 */
using System;
using System.Collections.Generic;
using Foundation;
using AppKit;
using CoreGraphics;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

using Constants = Xamarin.Web.Installer.Constants;

namespace MacInstaller
{
	[Register ("WizardPageInteractions")]
	public class WizardPageInteractions : WizardPageBase
	{
		public WizardPageInteractions (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		[Export("initWithCoder:")]
		public WizardPageInteractions (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}

		void ReleaseDesignerOutlets ()
		{
		}
	}

	[Register ("WizardPageInteractionsController")]
	public class WizardPageInteractionsController : WizardPageBaseController
	{
		const string BULLET_TEXT = "Configuration";

		static readonly string title = Mono.Unix.Catalog.GetString ("Please configure the installation");

		List<IUserInteractionState> interactions;
		/// <summary>
		/// Index of the interaction on screen. -1 means none is shown yet, and a value equal to the
		/// count means all have been passed.
		/// </summary>
		int currentInteraction = -1;

		public WizardPageInteractionsController (IntPtr handle) : base (handle)
		{
			Initialize (WizardPages.Interactions, BULLET_TEXT, title);
		}

		[Export("initWithCoder:")]
		public WizardPageInteractionsController (NSCoder coder) : base (coder)
		{
			Initialize (WizardPages.Interactions, BULLET_TEXT, title);
		}

		public WizardPageInteractionsController () : base ("WizardPageInteractions", NSBundle.MainBundle)
		{
			Initialize (WizardPages.Interactions, BULLET_TEXT, title);
		}

		[Outlet]
		AppKit.NSView InteractionPlaceholder { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (InteractionPlaceholder != null) {
				InteractionPlaceholder.Dispose ();
				InteractionPlaceholder = null;
			}
		}

		public new WizardPageInteractions View {
			get {
				return (WizardPageInteractions)base.View;
			}
		}

		protected override void Initialize (WizardPages kind, string bulletText, string pageTitle)
		{
			base.Initialize (kind, bulletText, pageTitle);
			interactions = null;
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
		}

		public override void Activated (bool returningFromErrorPage)
		{
			base.Activated (returningFromErrorPage);

			// Reset on every activation, so coming back to the page starts again from the first
			// interaction.
			interactions = null;
			currentInteraction = -1;

			var state = InstallationState.Instance;
			if (!state.UserInteractionNeeded)
				return;

			interactions = new List <IUserInteractionState> ();
			foreach (var interaction in state.UserInteractions) {
				if (interaction == null || !interaction.IsVisible ())
					continue;

				// A return through Go Back left them subscribed, so they are taken off first.
				interaction.BusyStart -= InteractionBusyStart;
				interaction.BusyStop -= InteractionBusyStop;
				interaction.BusyStart += InteractionBusyStart;
				interaction.BusyStop += InteractionBusyStop;

				interactions.Add (interaction);
			}

			ToggleNavButtons ();

			// With nothing visible the placeholder stays empty, and Continue moves straight on.
			if (interactions.Count == 0)
				return;

			// The UI provider is only required once there is at least one interaction to display.
			if (Platform.GetInteractionUI == null)
				throw new InvalidOperationException ("Interaction required but no interaction UI provider found");

			InteractWithUser (1);
		}

		void InteractionBusyStart (object sender, EventArgs args)
		{
			Owner.DisableContinue ();
		}

		void InteractionBusyStop (object sender, EventArgs args)
		{
			Owner.EnableContinue ();
		}

		public override WizardPages SelectNextPage ()
		{
			InstallationState state = InstallationState.Instance;

			// Unknown keeps the wizard on this page, either because the shown interaction is
			// incomplete or because the next one has just been displayed.
			if (!InteractWithUser (1))
				return WizardPages.Unknown;

			if (interactions != null) {
				foreach (IUserInteractionState interaction in interactions) {
					if (interaction == null)
						continue;

					interaction.BusyStart -= InteractionBusyStart;
					interaction.BusyStop -= InteractionBusyStop;
				}
			}

			// Stays true only when no item still needed installing without a download item, so
			// nothing was enqueued.
			bool registerForDownload = true;
			foreach (KeyValuePair<UpdateInfo, ISoftwareItem> kvp in state.SoftwareItems) {
				ISoftwareItem item = kvp.Value;

				if (item == null || !item.NeedsInstall || item.DownloadItem != null)
					continue;

				registerForDownload = false;
				item.EnqueueDownloads ();
			}

			if (registerForDownload) {
				// With nothing newly queued, the page is chosen here: the Xcode path page when the
				// correct Xcode version is installed, installation otherwise. If anything was
				// queued, the base controller decides.
				return state.XcodeRequirement == XcodeRequirementStatus.InstalledCorrectVersion ? WizardPages.XcodePath : WizardPages.Installation;
			} else {
				return base.SelectNextPage ();
			}
		}

		public override WizardPages SelectPreviousPage ()
		{
			if (!InteractWithUser (-1))
				return WizardPages.Unknown;

			return base.SelectPreviousPage ();
		}

		void ActivateInteraction (IUserInteractionState state)
		{
			if (state == null || !state.IsVisible ())
				return;

			InteractionUI ui = Platform.GetInteractionUI (state);
			var controller = ui == null || ui.Control == null ? null : ui.Control as NSViewController;

			if (controller == null || controller.View == null)
				return;

			// Sized to the whole page view's frame and placed at the placeholder's origin.
			controller.View.Frame = new CGRect (0f, 0f, View.Frame.Width, View.Frame.Height);

			// Removes any earlier interaction view, so the placeholder holds only one.
			NSView [] subviews = InteractionPlaceholder.Subviews;
			if (subviews != null && subviews.Length > 0) {
				foreach (NSView view in subviews) {
					if (view == null)
						continue;
					
					view.RemoveFromSuperview ();
				}
			}

			InteractionPlaceholder.AddSubview (controller.View);
		}

		void ToggleNavButtons ()
		{
			// Go Back is offered only past the first interaction, so both index 0 and -1 disable
			// it.
			bool enable = currentInteraction > 0;

			if (enable) {
				Owner.EnableGoBack ();
			} else {
				Owner.DisableGoBack ();
			}
		}

		void NotifyOwner (IUserInteractionState interaction)
		{
			if (interaction == null || interaction.Owner == null)
				return;

			interaction.Owner.UserInteractionComplete (interaction);
		}

		bool InteractWithUser (int direction)
		{
			if (interactions == null || interactions.Count == 0 || currentInteraction >= interactions.Count)
				return true;

			ToggleNavButtons ();

			ISoftwareItem owner;
			IUserInteractionState interaction = currentInteraction >= 0 ? interactions [currentInteraction] : null;
			// The shown interaction must report completion before the user may leave it in either
			// direction.
			if (interaction != null && !interaction.IsCompleted ())
				return false;

			InstallationState state = InstallationState.Instance;
			for (;;) {
				if (currentInteraction < 0) {
					if (direction < 0)
						return true;
					currentInteraction = 0;
				} else {
					currentInteraction += direction;
				}

				ToggleNavButtons ();

				if (currentInteraction < 0 || currentInteraction >= interactions.Count) {
					NotifyOwner (interaction);
					return true;
				}

				// Example with [A, B] and A shown at index 0. Continue with A complete moves to 1,
				// notifies A's owner, shows B and returns false. The next Continue with B complete
				// reaches 2, notifies B's owner and returns true.
				if (!Object.ReferenceEquals (interactions [currentInteraction], interaction)) {
					NotifyOwner (interaction);
					interaction = interactions [currentInteraction];

					if (!interaction.IsVisible ())
						continue; // user cannot see it so we don't even try

					owner = interaction.Owner;
					// A skipped entry advances one more step in the same direction.
					if (owner == null || !owner.UserInteractionRequired || (owner.IsSelectable && !owner.SelectedForInstallation))
						continue; // user can't reach it or is not going to install it

					// An interaction that is already complete notifies its owner as soon as it is
					// reached, but it is still shown.
					if (interaction.IsCompleted ())
						NotifyOwner (interaction);
					
					try {
						ActivateInteraction (interaction);
					} catch (Exception ex) {
						Log.Exception ("Exception during user interaction for software item {0}", ex, owner.Name);
						Log.Info (String.Format ("Please run the installer again, and file a bug: {0}", Constants.FWLink.BugReport));
						state.Status = Xamarin.Web.Installer.Reporting.InstallationStatus.Failed;
						Utilities.LogStatus (Xamarin.Web.Installer.Reporting.InstallationStatus.Failed);
						ErrorService.Instance.Post (
							String.Format (Mono.Unix.Catalog.GetString ("Exception while interacting with user in software item {0}"), owner.Name),
							ErrorLocation.Installer,
							ex
						);
						// Returning true lets the wizard move on after the failure has been
						// logged, recorded in the state and posted to the error service.
						return true;
					}
					return false; // stay on current screen
				}
			}
		}
	}
}
