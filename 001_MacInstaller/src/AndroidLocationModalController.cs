/*
 * The sheet that the Android SDK item's location button opens on the product selection page. It
 * shows the Android SDK selection interaction of that item inside its placeholder. Done completes
 * the interaction (with the default SDK when none was chosen), so the chosen SDK location is the one the item installs into, and raises Done;
 * Cancel leaves the interaction as it was and raises Cancel. The page dismisses the sheet.
 */
using System;
using System.Linq;
using AppKit;
using Foundation;
using Mono.Unix;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

namespace MacInstaller
{
	[Register ("AndroidLocationModalController")]
	public class AndroidLocationModalController : NSViewController
	{
		public event EventHandler Done;
		public event EventHandler Cancel;

		readonly AndroidSoftwareItem item;
		AndroidSdkSelectionInteractionController selectionController;

		[Outlet]
		NSView SelectionPlaceholder { get; set; }

		[Outlet]
		NSButton DoneButton { get; set; }

		[Outlet]
		NSButton CancelButton { get; set; }

		public AndroidLocationModalController (IntPtr handle) : base (handle)
		{
		}

		public AndroidLocationModalController (AndroidSoftwareItem item) : base ("AndroidLocationModal", NSBundle.MainBundle)
		{
			this.item = item;
		}

		public new AndroidLocationModal View {
			get { return (AndroidLocationModal) base.View; }
		}

		AndroidSoftwareItem.AndroidSelectSdkInteraction Interaction =>
			InstallationState.Instance.UserInteractions.OfType<AndroidSoftwareItem.AndroidSelectSdkInteraction> ().FirstOrDefault (i => i.Owner == item);

		public override void AwakeFromNib ()
		{
			DoneButton.Title = Catalog.GetString ("Done");
			CancelButton.Title = Catalog.GetString ("Cancel");
		}

		/// <summary>
		/// The interaction is looked up on each showing, since the item schedules it only after
		/// the page was activated.
		/// </summary>
		public override void ViewWillAppear ()
		{
			base.ViewWillAppear ();

			selectionController?.View.RemoveFromSuperview ();
			selectionController = null;

			var interaction = Interaction;
			if (interaction == null)
				return;

			selectionController = new AndroidSdkSelectionInteractionController (interaction);
			SelectionPlaceholder.AddSubview (selectionController.View);
		}

		[Action ("DonePressed:")]
		void DonePressed (NSObject sender)
		{
			var interaction = Interaction;
			if (interaction != null && item != null) {
				// As on continuing from the page: without a chosen SDK, the default one is taken.
				if (!interaction.AvailableSdks.Any (sdk => sdk.Selected))
					interaction.AvailableSdks.First (sdk => sdk.IsDefault).Selected = true;
				interaction.Proceed = true;
				item.UserInteractionComplete (interaction);
				item.CalculateDownloadSize ();
			}

			Done?.Invoke (this, EventArgs.Empty);
		}

		[Action ("CancelPressed:")]
		void CancelPressed (NSObject sender)
		{
			Cancel?.Invoke (this, EventArgs.Empty);
		}
	}
}
