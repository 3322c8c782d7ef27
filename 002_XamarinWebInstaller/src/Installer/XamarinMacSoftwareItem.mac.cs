/*
 * Decides whether the Mac framework needs installing by comparing the installed package version
 * with the configured one and by checking that two of its tools are executable.
 */
using System;
using System.IO;
using Xamarin.Utilities;

using Xamarin.Installer;

namespace Xamarin.Web.Installer.Installer
{
	public class XamarinMacSoftwareItem : BaseSoftwareItem
	{
		const string InstallationBasePath = "/Library/Frameworks/Xamarin.Mac.framework/Versions/Current";

		protected override string IconBaseName
		{
			get
			{
				return "icon-row-macos";
			}
		}

		public override string ShortServerName
		{
			get
			{
				return "Xamarin";
			}
		}

		public override bool NeedsUpdate ()
		{
			Log.Info ("Checking whether Xamarin.Mac needs update/installation");
			// State is reset first, so any check below that fails leaves the item not installed
			// and needing install.
			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;
			Version configured = null;
			Version installed = null;
			var wasDetected = Utilities.GetMacPackageVersions ("Xamarin.Mac", Info.Version, InstallationBasePath, out configured, out installed);
			if (wasDetected && VerifyXamarinMacIsReallyThere (InstallationBasePath)) {
				// Installed is claimed only for a major version above zero, while the update check
				// compares versions on its own terms. For example, configured 1.4 and installed
				// 1.2 marks the item installed but still needing install.
				if (installed.Major > 0) {
					IsInstalled = true;
					InstalledVersion = installed;
				}
				if (installed >= configured)
					NeedsInstall = false;
			}
			if (NeedsInstall)
				Log.Info ("Xamarin.Mac {0} needs to be installed.", Info.Version);
			return NeedsInstall;
		}

		/// <summary>
		/// True only when both bmac and mmp in the framework's bin directory are executable.
		/// </summary>
		bool VerifyXamarinMacIsReallyThere (string basePath)
		{
			var testExe = Path.Combine (basePath, "bin", "bmac");
			if (!Utilities.IsFileExecutable (testExe, "bmac"))
				return false;
			testExe = Path.Combine (basePath, "bin", "mmp");
			if (!Utilities.IsFileExecutable (testExe, "Xamarin.Mac Linker"))
				return false;
			return true;
		}
	}
}
