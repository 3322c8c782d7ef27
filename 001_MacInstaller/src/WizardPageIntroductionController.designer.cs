using Foundation;

namespace MacInstaller
{
	[Register ("WizardPageIntroductionController")]
	partial class WizardPageIntroductionController
	{
		[Outlet]
		AppKit.NSTextField PageHeader { get; set; }

		[Outlet]
		AppKit.NSBox HeaderSeparator { get; set; }

		[Outlet]
		AppKit.NSProgressIndicator Spinner { get; set; }

		[Outlet]
		AppKit.NSTextField InitialTaskStatusLabel { get; set; }

		[Outlet]
		AppKit.NSImageView Chevron { get; set; }

		[Outlet]
		AppKit.NSTextField Description { get; set; }

		[Outlet]
		AppKit.NSTextField Header { get; set; }

		[Outlet]
		AppKit.NSImageView ImageFrame { get; set; }

		[Outlet]
		AppKit.NSImageView ErrorImageFrame { get; set; }

		[Outlet]
		AppKit.NSTextField Link { get; set; }

		[Outlet]
		AppKit.NSLayoutConstraint DescriptionHeight { get; set; }

		[Outlet]
		AppKit.NSButton DetailsButton { get; set; }

		[Outlet]
		AppKit.NSButton QuitButton { get; set; }

		[Outlet]
		AppKit.NSButton RetryButton { get; set; }

		[Outlet]
		AppKit.NSButton CancelButton { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (PageHeader != null) {
				PageHeader.Dispose ();
				PageHeader = null;
			}

			if (CancelButton != null) {
				CancelButton.Dispose ();
				CancelButton = null;
			}

			if (Chevron != null) {
				Chevron.Dispose ();
				Chevron = null;
			}

			if (Description != null) {
				Description.Dispose ();
				Description = null;
			}

			if (DescriptionHeight != null) {
				DescriptionHeight.Dispose ();
				DescriptionHeight = null;
			}

			if (DetailsButton != null) {
				DetailsButton.Dispose ();
				DetailsButton = null;
			}

			if (Header != null) {
				Header.Dispose ();
				Header = null;
			}

			if (ImageFrame != null) {
				ImageFrame.Dispose ();
				ImageFrame = null;
			}

			if (ErrorImageFrame != null) {
				ErrorImageFrame.Dispose ();
				ErrorImageFrame = null;
			}

			if (InitialTaskStatusLabel != null) {
				InitialTaskStatusLabel.Dispose ();
				InitialTaskStatusLabel = null;
			}

			if (Link != null) {
				Link.Dispose ();
				Link = null;
			}

			if (QuitButton != null) {
				QuitButton.Dispose ();
				QuitButton = null;
			}

			if (RetryButton != null) {
				RetryButton.Dispose ();
				RetryButton = null;
			}

			if (Spinner != null) {
				Spinner.Dispose ();
				Spinner = null;
			}

			if (HeaderSeparator != null) {
				HeaderSeparator.Dispose ();
				HeaderSeparator = null;
			}
		}
	}
}
