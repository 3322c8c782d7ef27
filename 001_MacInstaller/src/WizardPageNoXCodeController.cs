/*
 * Controls the prerequisites page for a missing or outdated Xcode. It labels its button "Get" or
 * "Update" based on the shared InstallationState, and adds the minimum required Xcode version to
 * the title when Xcode is outdated. When the button is clicked, it opens the Xcode link through
 * NSWorkspace and moves the wizard on without waiting.
 */
using System;
using System.IO;
using System.Linq;

using AppKit;
using Foundation;
using Microsoft.VisualStudio.Mac.Shared.UserData;
using Xamarin.Web.Installer;
using static Xamarin.Web.Installer.Constants;
using Xamarin.Web.Installer.Reporting;
using Mono.Unix;

using Advocate.Xcode;

namespace MacInstaller
{
	public partial class WizardPageNoXCodeController : WizardPageBaseController
	{
		static readonly string title = Catalog.GetString ("Some features require Xcode®");
		static readonly string BULLET_TEXT = Catalog.GetString("Features like iOS apps and version control require Xcode developer software from Apple®.\nYou can get Xcode in parallel, so everything is ready by the time the installation is done.");

		public WizardPageNoXCodeController (IntPtr handle) : base (handle)
		{
			Initialize(WizardPages.PrerequisitesNoXCode, BULLET_TEXT, title);
		}

		[Export("initWithCoder:")]
		public WizardPageNoXCodeController (NSCoder coder) : base (coder)
		{
			Initialize(WizardPages.PrerequisitesNoXCode, BULLET_TEXT, title);
		}

		public WizardPageNoXCodeController () : base ("WizardPageNoXCode", NSBundle.MainBundle)
		{
			Initialize(WizardPages.PrerequisitesNoXCode, BULLET_TEXT, title);
		}

		public string DescriptionAttribute { get; set; }

		//strongly typed view accessor
		public new WizardPageNoXCode View {
			get {
				return (WizardPageNoXCode)base.View;
			}
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			// NotInstalled gives "Get Xcode"; every other status, such as Outdated, gives "Update
			// Xcode".
			GetXcodeButton.Title = InstallationState.Instance.XcodeRequirement == XcodeRequirementStatus.IsNotInstalled ? Catalog.GetString("Get Xcode") : Catalog.GetString("Update Xcode");
		}

		public override WizardPages SelectNextPage ()
		{
			if (InstallationState.Instance.NumberOfInstallations == 0)
				return WizardPages.Unknown;
			else return WizardPages.Unknown;
		}

		public override void Activated (bool returningFromErrorPage)
		{
			// With no /Applications folder, or with the Xcode requirement already satisfied, the
			// method returns before disabling Go Back or enabling the button.
			if (!Directory.Exists ("/Applications"))
				return;
			if (InstallationState.Instance.XcodeRequirement == XcodeRequirementStatus.NotRequired)
				return;
			if (InstallationState.Instance.XcodeRequirement == XcodeRequirementStatus.IsRequired) {
				var v = Utilities.GetMinimumRequiredXcodeVersion (InstallationState.Instance.SoftwareItems.Values);
				// Replaces the literal "Xcode®" in the localized title, so a translation without
				// that exact token stays unchanged. For example, with v of 10.1 the English title
				// becomes "Some features require Xcode® 10.1".
				PageTitle = title.Replace ("Xcode®", string.Format (Catalog.GetString("Xcode® {0}"), v));
			}
			Owner.DisableGoBack ();
			GetXcodeButton.Enabled = true;
		}

		#region Actions

		[Action("OnGetXcodeClicked:")]
		void OnGetXcodeClicked (NSObject sender)
		{
			new NSWorkspace().OpenUrl(new NSUrl(FWLink.XCode));
			// The wizard advances right after the link opens, so installation does not wait for
			// Xcode.
			Owner.ActivateNextPage();
		}
		#endregion
	}
}
