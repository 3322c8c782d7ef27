using Foundation;

namespace MacInstaller
{
	partial class AndroidSdkSelectionInteractionController
	{
		[Outlet]
		AppKit.NSButton AddNewLocation { get; set; }

		[Outlet]
		AppKit.NSTextField BannerLabel { get; set; }

		[Outlet]
		AppKit.NSTextField DownloadSize { get; set; }

		[Outlet]
		AppKit.NSTextField LocationLabel { get; set; }

		[Outlet]
		AppKit.NSTextField SDKLocation { get; set; }

		[Outlet]
		AppKit.NSTextField SizeToDownloadLabel { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (AddNewLocation != null) {
				AddNewLocation.Dispose ();
				AddNewLocation = null;
			}

			if (DownloadSize != null) {
				DownloadSize.Dispose ();
				DownloadSize = null;
			}

			if (SDKLocation != null) {
				SDKLocation.Dispose ();
				SDKLocation = null;
			}

			if (SizeToDownloadLabel != null) {
				SizeToDownloadLabel.Dispose ();
				SizeToDownloadLabel = null;
			}

			if (LocationLabel != null) {
				LocationLabel.Dispose ();
				LocationLabel = null;
			}

			if (BannerLabel != null) {
				BannerLabel.Dispose ();
				BannerLabel = null;
			}
		}
	}
}
