/*
 * Decides whether an application bundle needs installing by reading its Info.plist and comparing
 * the short version string, and when versions tie the release identifier, with the offered
 * package. The result goes into the item's install flags and the shared InstallationState
 * singleton. NeedsUpdate and Install both rely on VerifyInstallation, which walks the bundle
 * layout and stops at the first missing piece. A subclass only supplies the product name, bundle
 * path and launcher name.
 */
using System;
using Xamarin.Installer.Common.Items;
using System.IO;
using Xamarin.Installer.Common;
using Xamarin.MacDev;
using Xamarin.AndroidTools;

namespace Xamarin.Web.Installer.Installer
{
	public abstract class XamarinIDEBase : BaseSoftwareItem
	{
		protected abstract string ProductName { get; }

		/// <summary>
		/// Root of the .app bundle. VerifyInstallation reads Contents/Info.plist and
		/// Contents/MacOS/&lt;ExecutableName&gt; beneath it, and on success reports this same path
		/// as both the install folder and the application path.
		/// </summary>
		protected abstract string BasePath { get; }

		protected abstract string ExecutableName { get; }

		public override bool NeedsUpdate ()
		{
			Log.Info (String.Format ("Checking whether {0} needs installation/updating", ProductName));
			// Flags are reset first, so every failed check below leaves the item marked as not
			// installed and needing install.
			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;

			string xideVersion, xideReleaseId, installDir, xidePath;
			if (!VerifyInstallation (out xideVersion, out xideReleaseId, out installDir, out xidePath)) {
				Log.Info (String.Format ("{0} not detected.", ProductName));
			}
			else if (installDir == null) {
				Log.Info (String.Format ("{0} installation folder not found.", ProductName));
			}
			else if (xidePath == null) {
				Log.Info (String.Format ("{0} binary not found.", ProductName));
			}
			else {
				Version previousVersion;
				if (!Version.TryParse (xideVersion, out previousVersion)) {
					Log.Error (string.Format ("Failed to parse previous {0} version from '{1}'", ProductName, xideVersion));
				}
				else {
					InstalledVersion = previousVersion;
					IsInstalled = true;
					Version newPkgVersion;
					if (!Version.TryParse (Info.Version, out newPkgVersion)) {
						Log.Error (string.Format ("Failed to parse new {0} version from '{1}'", ProductName, Info.Version));
					}
					else {
						// Only a strictly newer offered version triggers an install here, so an
						// older offered package never downgrades.
						NeedsInstall = (newPkgVersion > previousVersion);

						// When versions are equal, both release identifiers must parse as Int64
						// and the offered one must be larger. For example, installed "100" and
						// offered "105" sets NeedsInstall; if either is missing or not numeric,
						// NeedsInstall stays false.
						if (newPkgVersion == previousVersion && !string.IsNullOrEmpty (xideReleaseId)) {
							string newReleaseId = Info.ReleaseId as string;

							// Needs to be installed only if the release contains is different
							// Note: can't just compare "not equal"; the build number may be less, in which case, we
							// downgrade. Also can't do a numeric test, since ReleaseId is a string
							if (!string.IsNullOrEmpty (newReleaseId)) {
								long newReleaseIdValue, xideReleaseIdValue;
								if (Int64.TryParse (newReleaseId, out newReleaseIdValue)
									&& Int64.TryParse (xideReleaseId, out xideReleaseIdValue)
									&& newReleaseIdValue > xideReleaseIdValue) {
									NeedsInstall = true;
								}
							}
						}

						// This is reached only when both versions parsed. The shared path is
						// cleared while an install is pending and set to the bundle path when the
						// current one is kept; the earlier failure paths leave it unchanged.
						InstallationState.Instance.MonoDevelopName = ProductName;
						if (NeedsInstall) {
							InstallationState.Instance.MonoDevelopPath = null;
						}
						else {
							InstallationState.Instance.MonoDevelopPath = xidePath;
						}
					}
				}
			}

			if (NeedsInstall) {
				Log.Info (String.Format ("{0} {1} needs to be installed.", ProductName, Info.Version));
			}

			return NeedsInstall;
		}

		public override bool Install (uint tryNumber)
		{
			// After the base installer succeeds, the bundle is checked again with the same rules
			// as NeedsUpdate, so the shared path is set only for a bundle that passes them.
			bool result = base.Install (tryNumber);
			if (!result) {
				return false;
			}

			string xideVersion, xideReleaseId, installDir, xidePath;
			if (!VerifyInstallation (out xideVersion, out xideReleaseId, out installDir, out xidePath)) {
				Log.Error (String.Format ("{0} not found after successful installation. Please verify it was installed correctly.", ProductName));
				return false;
			}

			InstallationState.Instance.MonoDevelopPath = xidePath;
			return true;
		}

		/// <summary>
		/// Returns false at the first failure, with every output still null except possibly
		/// xideReleaseId, which is read before the version-string check.
		/// </summary>
		protected virtual bool VerifyInstallation (out string xideVersion, out string xideReleaseId, out string installDir, out string xidePath)
		{
			xideVersion = null;
			xideReleaseId = null;
			installDir = null;
			xidePath = null;

			if (!Directory.Exists (BasePath)) {
				Log.Info (String.Format ("{0} installation check: app directory does not exist.", ProductName));
				return false;
			}

			var infoPlist = Path.Combine (BasePath, "Contents", "Info.plist");
			if (!File.Exists (infoPlist)) {
				Log.Info (String.Format ("{0} installation check: Info.plist does not exist", ProductName));
				return false;
			}

			PDictionary plist = null;
			if (!Utilities.LoadPlist (infoPlist, out plist) || plist == null) {
				Log.Info (String.Format ("{0} installation check: failed to read '{1}'", ProductName, infoPlist));
				return false;
			}

			PString xideVersionStr;
			if (!plist.TryGetValue<PString> ("CFBundleShortVersionString", out xideVersionStr) || xideVersionStr == null) {
				Log.Info (String.Format ("{0} installation check: no bundle version found.", ProductName));
				return false;
			}

			// We want to know this even if the build number (CFBundleVersion) is empty.
			PString xideReleaseIdVersionStr;
			// ReleaseId is optional. A missing or empty value leaves xideReleaseId null without
			// failing the check, and NeedsUpdate then skips its tie-break.
			if (plist.TryGetValue<PString> ("ReleaseId", out xideReleaseIdVersionStr) && xideReleaseIdVersionStr != null && !string.IsNullOrEmpty (xideReleaseIdVersionStr.Value)) {
				xideReleaseId = xideReleaseIdVersionStr.Value;
			}

			// Value may be null; the null-conditional Trim then yields null, and the check below
			// rejects it along with whitespace-only strings.
			string shortVersionString = xideVersionStr.Value?.Trim ();
			if (string.IsNullOrEmpty (shortVersionString)) {
				Log.Info (String.Format ("{0} installation check: bundle version string is empty.", ProductName));
				return false;
			}

			var launcherBinary = Path.Combine (BasePath, "Contents", "MacOS", ExecutableName);
			if (!Utilities.IsFileExecutable (launcherBinary, ExecutableName, false)) {
				Log.Info (String.Format ("{0} installation check: {1} launcher is not executable.", ProductName, ExecutableName));
				return false;
			}

			xideVersion = shortVersionString;
			installDir = BasePath;
			xidePath = BasePath;
			return true;
		}
	}

	/// <summary>
	/// Points the base checks at Contents/Info.plist and Contents/MacOS/VisualStudio inside the
	/// fixed bundle under /Applications.
	/// </summary>
	public class VisualStudioMacSoftwareItem : XamarinIDEBase
	{
		protected override string ProductName { get; } = "Visual Studio";

		protected override string IconBaseName { get; } = "icon-row-vs";

		public override string ShortServerName {
			get {
				return "Xamarin";
			}
		}

		protected override string BasePath { get; } = "/Applications/Visual Studio.app";

		protected override string ExecutableName { get; } = "VisualStudio";
	}

}
