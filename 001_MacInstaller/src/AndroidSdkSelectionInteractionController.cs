/*
 * Lays out and drives the step where the user picks the Android SDK folder and sees the download
 * size. At wake it sizes and aligns the nib's labels and button, then wires the button to an open
 * panel. A chosen folder is scanned through the interaction's installer. A recognized SDK is
 * appended to AvailableSdks and selected, which updates the selection flags and Proceed. UpdateUI
 * computes the size on a pool thread and FormatSize turns it into text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using AppKit;
using CoreGraphics;
using Foundation;

using Mono.Unix;

using Xamarin.Installer;
using Xamarin.Installer.AndroidSDK;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

namespace MacInstaller
{
	[Register ("AndroidSdkSelectionInteractionController")]
	public partial class AndroidSdkSelectionInteractionController : NSViewController
	{
		/// <summary>
		/// Wizard state read and written by this screen; only the IUserInteractionState constructor
		/// sets it, and the folder handler and UpdateUI dereference it.
		/// </summary>
		AndroidSoftwareItem.AndroidSelectSdkInteraction interaction;

		public AndroidSdkSelectionInteractionController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public AndroidSdkSelectionInteractionController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public AndroidSdkSelectionInteractionController ()
			: base ("AndroidSdkSelectionInteraction", NSBundle.MainBundle)
		{
			Initialize ();
		}

		/// <summary>
		/// Throws on null or on any state that is not an AndroidSelectSdkInteraction, so an object
		/// built here always has interaction set.
		/// </summary>
		public AndroidSdkSelectionInteractionController (IUserInteractionState state) : this ()
		{
			if (state == null)
				throw new ArgumentNullException ("state");

			interaction = state as AndroidSoftwareItem.AndroidSelectSdkInteraction;
			if (interaction == null)
				throw new ArgumentException ("invalid interaction state type", "state");
		}
		
		public new AndroidSdkSelectionInteraction View {
			get { return (AndroidSdkSelectionInteraction) base.View; }
		}
		
		void Initialize ()
		{
		}

		void Print (string lead, CGRect r)
		{
			Log.Debug ($"{lead}: X == {r.X}; Y == {r.Y}; Width == {r.Width}; Height == {r.Height}");
		}

		void Print (string lead, CGSize s)
		{
			Log.Debug ($"{lead}: Height == {s.Height}; Width == {s.Width}");
		}

		public override void AwakeFromNib ()
		{
			LocationLabel.StringValue = Catalog.GetString ("Location:");
			LocationLabel.SizeToFit ();

			// Label and path field share the taller of their two heights so their text sits on one
			// row.
			var height = (nfloat) Math.Max ((double) LocationLabel.Frame.Height, (double) SDKLocation.Frame.Height);
			LocationLabel.Frame = new CGRect (LocationLabel.Frame.X, LocationLabel.Frame.Y, LocationLabel.Frame.Width, height);

			SDKLocation.Frame = new CGRect (LocationLabel.Frame.GetMaxX () + 4, LocationLabel.Frame.Y, SDKLocation.Frame.Width, height);

			AddNewLocation.Title = Catalog.GetString ("Change...");
			AddNewLocation.SizeToFit ();
			// Half the gap between fitting and frame width moves the button left; e.g. fitting 80,
			// frame 90 gives diff 10 and x = field x − 5. Its Y puts it just below the field,
			// since AppKit's Y grows upward.
			var diff = (nfloat) Math.Abs ((double) AddNewLocation.FittingSize.Width - AddNewLocation.Frame.Width);
			AddNewLocation.Frame = new CGRect (SDKLocation.Frame.X - (diff / 2), SDKLocation.Frame.GetMinY () - AddNewLocation.Frame.Height, AddNewLocation.Frame.Width, AddNewLocation.Frame.Height);

			SizeToDownloadLabel.StringValue = Catalog.GetString ("Size to download:");
			SizeToDownloadLabel.SizeToFit ();

			var totalNeededWidth = SizeToDownloadLabel.Frame.Width + DownloadSize.Frame.Width + 4;
			height = (nfloat) Math.Max ((double) SizeToDownloadLabel.Frame.Height, (double) DownloadSize.Frame.Height);
			// Centers the label and size pair; e.g. view 400, label 120, size 76 gives total 200,
			// so the label starts at x 100 and the size at 224.
			SizeToDownloadLabel.Frame = new CGRect ((View.Frame.Width - totalNeededWidth) / 2, SizeToDownloadLabel.Frame.Y, SizeToDownloadLabel.Frame.Width, height);
			DownloadSize.Frame = new CGRect (SizeToDownloadLabel.Frame.GetMaxX () + 4, SizeToDownloadLabel.Frame.Y, DownloadSize.Frame.Width, height);

			BannerLabel.StringValue = Catalog.GetString ("We've tried to find the best location to install the Android SDK.\nYou can change it if you want to install it elsewhere.");

			AddNewLocation.Activated += delegate {
				var panel = new NSOpenPanel () {
					CanChooseFiles = false,
					CanChooseDirectories = true,
					CanCreateDirectories = true,
					AllowsMultipleSelection = false,
					DirectoryUrl = new NSUrl (Environment.GetFolderPath (Environment.SpecialFolder.Personal), true)
				};
				panel.Center ();

				// Cancel or an empty selection leaves the interaction untouched.
				if (panel.RunModal () != (int) NSModalResponse.OK || panel.Urls == null || panel.Urls.Length == 0)
					return;

				NSUrl url = null;
				foreach (var x in panel.Urls) {
					if (x == null)
						continue;
					url = x;
					break;
				}

				if (url == null)
					return;

				// A missing folder is created so discovery scans an existing path.
				var fullPath = Path.GetFullPath (url.AbsoluteUrl.Path);
				if (!Directory.Exists (fullPath))
					Directory.CreateDirectory (fullPath);

				interaction.Installer.Discover (interaction.MainSDKVersion, new List<string> { fullPath }, null, false);

				// Null means no SDK was recognized in the folder, so nothing is added or selected.
				var instance = interaction.Installer.FindInstance (fullPath);
				if (instance == null)
					return;

				interaction.AvailableSdks.Add (instance);
				// The new instance was appended, so its index is Count − 1.
				SelectSdk (interaction.AvailableSdks.Count - 1);
			};

			UpdateUI (null, true);
		}

		/// <summary>
		/// Zero reads "up to date" and negatives read "unknown"; other amounts are split by
		/// Utilities.FormatSize into a number and a unit joined by a space.
		/// </summary>
		string FormatSize (long amount)
		{
			if (amount == 0)
				return Catalog.GetString ("up to date");

			if (amount < 0)
				return Catalog.GetString ("unknown");

			decimal dnld; string dnldPrefix;

			Utilities.FormatSize ((ulong) amount, out dnld, out dnldPrefix);

			return string.Format ("{0} {1}", dnld, dnldPrefix);
		}

		/// <summary>
		/// Out-of-range indexes or a missing list are ignored. A null entry selects the default
		/// location and leaves every Selected flag as it was. Otherwise only the chosen entry stays
		/// Selected. Proceed is set in both cases.
		/// </summary>
		void SelectSdk (int idx)
		{
			if (idx < 0 || interaction == null || interaction.AvailableSdks == null || idx >= interaction.AvailableSdks.Count)
				return;

			var selected = interaction.AvailableSdks [idx];
			if (selected == null) {
				interaction.UseDefaultSdkLocation = true;
				interaction.Proceed = true;
			} else {
				selected.Selected = true;
				interaction.UseDefaultSdkLocation = false;
				interaction.Proceed = true;

				foreach (var other in interaction.AvailableSdks) {
					if (other == null || other == selected)
						continue;
					other.Selected = false;
				}
			}

			UpdateUI (selected, false);
		}

		sealed class Sizes {
			public string DownloadSize;
			public string UpdateSize;
		}

		async Task<ulong> GetDownloadSizeAsync (AndroidSdkInstance instance)
		{
			// Null yields 0, which FormatSize shows as "up to date".
			if (instance == null)
				return 0;
			
			return await Task.Factory.StartNew (() => instance.GetDownloadSize (interaction.Installer, interaction.InstallationSet, false)).ConfigureAwait (false);
		}

		async void UpdateUI (AndroidSdkInstance sdk = null, bool initial = false)
		{
			// The initial call measures the first official AvailableSdks entry; later calls
			// use the given sdk or else the first Selected entry in AvailableSdks.
			var downloadSize = await GetDownloadSizeAsync (initial ?
				interaction.AvailableSdks.FirstOrDefault (instance => instance != null && instance.IsOfficial) :
				sdk ?? interaction.AvailableSdks.FirstOrDefault (instance => instance != null && instance.Selected));
			DownloadSize.StringValue = FormatSize ((long) downloadSize);
		}
	}
}
