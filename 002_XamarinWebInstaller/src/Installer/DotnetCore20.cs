/*
 * Decides whether the runtime and its SDK need installing or updating by comparing what the Mac
 * reports as installed with the versions in the update manifest. NeedsUpdate resets state, reads
 * the SDK version from the manifest's extra elements and the runtime version from Info.Version,
 * then calls Detect. Detect asks pkgutil for the runtime package receipt, checks that its
 * directory exists, takes the higher of the receipt version and the on-disk .version file, then
 * scans the SDK directory for the highest .version. Detect stores InstalledVersion and
 * installedSdkVersion as side effects, which NeedsUpdate and IsAdditionalDownloadNeeded then read.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer.Installer
{
	public class DotnetCore20 : BaseSoftwareItem
	{
		/// <summary>
		/// MeetsMinOSRequirements compares the OS version against this, and
		/// MinRequiredOSXVersionString formats it for display.
		/// </summary>
		public static Version MinRequiredOSXVersion = new Version (10, 12);
		static string MinRequiredOSXVersionCode = "Sierra";

		const string ProductName   = ".NET Core 2.x";
		const string ProductSDKName = ".NET Core 2.x SDK";
		const string RuntimeInfoPkgID = "com.microsoft.dotnet.sharedhost.component.osx.x64";
		const string SdkVersionPkgIDFormat = "com.microsoft.dotnet.dev.{0}.component.osx.x64";
		const string SharedAppName = "Microsoft.NETCore.App";
		const string PkgUtilPath = "/usr/sbin/pkgutil";

		/// <summary>
		/// Set only by Detect. It stays null when Detect stops before reaching the SDK check.
		/// </summary>
		Version installedSdkVersion;
		/// <summary>
		/// Comes from the manifest's "SdkVersion" extra element. It is 0.0.0 when that element is
		/// missing or unparseable.
		/// </summary>
		Version availableSdkVersion;

		public static string MinRequiredOSXVersionString {
			// Formats two version components plus the code name, giving "10.12 (Sierra)".
			get { return MinRequiredOSXVersion.ToString(2) + " (" + MinRequiredOSXVersionCode + ")"; }
		}

		public override string ShortServerName {
			get {
				return "Microsoft";
			}
		}

		protected override string IconBaseName {
			get {
				return "icon-row-dotnetcore";
			}
		}

		public override bool NeedsUpdate ()
		{
			Log.Info (String.Format ("Checking whether {0} needs to be installed/update", ProductName));
			// The pessimistic defaults make every early exit below mean "not installed, install
			// needed".
			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;
			installedSdkVersion = null;

			// A 0.0.0 fallback has Major 0, which Detect treats as "SDK version not specified" and
			// answers with false.
			if (!GetExtraUpdateField ("SdkVersion", out string sv) || !ParseVersion (sv, out availableSdkVersion))
				availableSdkVersion = new Version (0, 0, 0);

			var strVersion = (string) Info.Version;
			if (String.IsNullOrEmpty (strVersion)) {
				Log.Info (String.Format ("Version of {0} is not a string", ProductName));
			} else {
				if (!Version.TryParse (strVersion, out Version updateVersion)) {
					Log.Error (String.Format ("Failed to parse new {0} version from '{1}'", ProductName, strVersion));
				} else if (Detect (updateVersion)) {
					// Detect returning true already means both versions are new enough; this
					// recheck also catches a missing SDK. Example: runtime 2.0.5 against 2.0.3 and
					// SDK 2.1.4 against 2.1.4 gives false. When Detect returns false, NeedsInstall
					// stays true.
					NeedsInstall = installedSdkVersion == null || installedSdkVersion < availableSdkVersion || InstalledVersion == null || InstalledVersion < updateVersion;
				}
			}

			if (NeedsInstall)
				Log.Info (String.Format ("{0} {1} needs to be installed.", ProductName, Info.Version));

			// Determine whether the product is installed. Let Detect() be the authority on what is installed and
			// what is not.
			IsInstalled = (InstalledVersion != null && InstalledVersion.Major > 0) || (installedSdkVersion != null && installedSdkVersion.Major > 0);

			return NeedsInstall;
		}

		protected override bool IsAdditionalDownloadNeeded (string url)
		{
			// With no additional URLs, the decision is left entirely to the base class.
			var urls = (List<AdditionalUrl>) Info.AdditionalUrls;
			if (urls == null || urls.Count == 0)
				return base.IsAdditionalDownloadNeeded (url);

			foreach (var u in urls) {
				// Only the entry whose Id is exactly "sdk" (case-sensitive) and whose URL matches
				// case-insensitively is decided here, from the SDK versions found by the last
				// NeedsUpdate. Before that call, installedSdkVersion is null, so the download
				// counts as needed.
				if (urls != null && !String.IsNullOrEmpty (u.Url) && String.Compare (url, u.Url, StringComparison.OrdinalIgnoreCase) == 0 && String.Compare ("sdk", u.Id, StringComparison.Ordinal) == 0)
					return installedSdkVersion == null || installedSdkVersion < availableSdkVersion;
			}

			return base.IsAdditionalDownloadNeeded (url);
		}

		public bool MeetsMinOSRequirements ()
		{
			// Uses component-wise Version comparison: 10.13 passes, 10.11.6 fails.
			return Utilities.OSInformation.Version >= MinRequiredOSXVersion;
		}

		// pkgutil --pkg-info COM.MICROSOFT.DOTNET.SDK.X64_2_0.0.11_PRECISE
		// Output for a non-appliable package:
		// No receipt for 'COM.MICROSOFT.DOTNET.SDK.X64_2_0.0.11_PRECISE' found at '/'.
		// Output for an installed package:
		// package-id: com.microsoft.dotnet.sdk.x64_2_0.0.11_precise
		// version: 2.0.0.11
		// volume: /
		// location: usr/local/share/dotnet/sdk/2.0.0
		// install-time: 1491484507
		// groups: com.microsoft.dotnet.pkggroup.core com.microsoft.dotnet.pkggroup
		//
		// Error output (important to use stdout rather than stderr in a few places):
		// $ /usr/sbin/pkgutil --pkg-info com.microsoft.dotnet.runtime; echo $?
		// No receipt for 'com.microsoft.dotnet.runtime' found at '/'.
		// 1

		bool GetPackageInfo (string productName, string pkgId, out string volume, out string location, out string version)
		{
			const char ColonChar = ':';

			volume = null;
			location = null;
			version = null;

			int exitCode = 0;
			// pkgutil prints the receipt on stdout. A missing receipt gives a non-zero exit code,
			// as in the sample output above.
			var result = CommonUtilities.RunCommand (PkgUtilPath, out exitCode, "--pkg-info", pkgId)?.Trim ();
			if (exitCode != 0) {
				Log.Debug ($"{productName} package with ID {pkgId} not found. Assuming {productName} is not installed");
				return false;
			}

			if (String.IsNullOrEmpty (result)) {
				Log.Debug ($"{productName} package with ID {pkgId} found but unable to obtain information about it, will proceed to install the package");
				return false;
			}

			var pkgInfo = result.Split ('\n');
			foreach (var pi in pkgInfo) {
				string line = null;
				string fieldName = null;
				int colon = 0;
				// Both lambdas capture line, colon and fieldName, which are assigned later in each
				// iteration before the lambdas are called.
				Func<string> getFieldValue = () => {
					return line.Substring (colon + 1).Trim ();
				};
				Func<string, bool> isFieldMatching = (string name) => { return String.Compare (name, fieldName, StringComparison.OrdinalIgnoreCase) == 0; };

				line = pi.Trim ();
				if (String.IsNullOrEmpty (line))
					continue;

				colon = line.IndexOf (ColonChar);
				if (colon < 0)
					continue;

				// The field name is the text before the first colon, and the value is everything
				// after it. Unrelated fields such as install-time or groups are read but ignored.
				fieldName = line.Substring (0, colon);
				if (isFieldMatching ("volume")) {
					volume = getFieldValue ();
				} else if (isFieldMatching ("location")) {
					location = getFieldValue ();
				} else if (isFieldMatching ("version")) {
					version = getFieldValue ();
				}

				// Parsing stops early once all three wanted fields have been seen.
				if (volume != null && location != null && version != null)
					break;
			}

			if (String.IsNullOrEmpty (version)) {
				Log.Debug ($"{productName} package with ID {pkgId} found but information about its version is not available, will proceed to install the package");
				return false;
			}

			if (String.IsNullOrEmpty (location)) {
				Log.Debug ($"{productName} package with ID {pkgId} found but information about its location is incomplete, will proceed to install the package");
				return false;
			}

			// The method succeeds only when version and location are present. A missing volume
			// defaults to the root volume.
			if (String.IsNullOrEmpty (volume))
				volume = "/";
			return true;
		}

		/// <summary>
		/// Only the second line of the file is parsed. A missing file, a file with fewer than two
		/// lines, or an unparseable line leaves parsedVersion null.
		/// </summary>
		void ParseVersionFromFile (string versionFilePath, out Version parsedVersion)
		{
			parsedVersion = null;
			if (!File.Exists (versionFilePath))
				return;
			var versionFile = File.ReadAllLines (versionFilePath);

			if (versionFile.Length >= 2)
				ParseVersion (versionFile[1].Trim (), out parsedVersion);
		}

		/// <summary>
		/// Picks the higher of the package version string and the file version, and falls back to
		/// the file version if the string is unparseable. Example: pkgutil 2.0.0, file 2.0.5 and
		/// required 2.0.3 give installedVersion 2.0.5 and true. installedVersion is set even when
		/// the result is false, so callers can still report an outdated version.
		/// </summary>
		bool IsGoodVersionInstalled (string productName, string primaryVersion, string versionFilePath, Version updateVersion, out Version installedVersion)
		{
			installedVersion = null;

			Version fileVersion = null;
			ParseVersionFromFile (versionFilePath, out fileVersion);

			if (!ParseVersion (primaryVersion, out Version pkgVersion)) {
				Log.Debug ($"Unable to parse {productName} version from package information string '{primaryVersion}'");
				if (fileVersion != null) {
					Log.Debug ($"Will use package version read from '{versionFilePath}' for comparison, {fileVersion}");
					pkgVersion = fileVersion;
				} else {
					Log.Debug ($"Unable to determine {productName} package version, will proceed to install the package");
					return false;
				}
			} else if (fileVersion != null && pkgVersion < fileVersion) {
				Log.Debug ($"{productName} version obtained from the OS ({primaryVersion}) is older than one read from the package contents ({fileVersion}), will use the latter for comparison");
				pkgVersion = fileVersion;
			}

			installedVersion = pkgVersion;

			if (pkgVersion == null || updateVersion > pkgVersion) {
				if (pkgVersion == null)
					Log.Debug ($"Unable to determine {productName} version, will proceed to install the package");
				else
					Log.Debug ($"Installed {productName} version {pkgVersion} is older than the available version {updateVersion}");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns true only when the directory exists.
		/// </summary>
		bool RootPathExists (string productName, string rootPath)
		{
			if (!Directory.Exists (rootPath)) {
				Log.Debug ($"{productName} package with ID {RuntimeInfoPkgID} found in the system database but package directory '{rootPath}' does not exist, will proceed to install the package");
				return false;
			}

			return true;
		}

		// .NET Core runtime version:
		// 1.	If the information about the installed package is not available, proceed to install it
		// 2.	If the package location does not exist on disk, proceed to install it
		// 3.	Assume the root runtime directory is ROOT and VERSION is the version reported by pkgutil. A version may also be
		//      present in the ROOT/shared/Microsoft.NETCore.App/VERSION/.version file; the higher of the two is used.
		//      If it is equal or higher than the required version by the Installer.plist, use it.
		// 4.	Otherwise, install the runtime.
		// .NET Core SDK version:
		// 1.   Query pkgutil to determine the target location ROOT of the SDK package matching the available SDK version.
		//      If it is not found, the runtime root is used instead.
		// 2.	Assume the root SDK directory is ROOT/sdk
		// 3.	Iterate ROOT/sdk subdirectories, look for the biggest version number, and check if it is equal or higher than
		//      the required version by the Installer.plist.
		// 4.	Otherwise if no valid version found, install the SDK.
		bool Detect (Version updateVersion)
		{
			// Get runtime version info from the package database.
			if (!GetPackageInfo (ProductName, RuntimeInfoPkgID, out var volume, out var location, out var sv)) {
				return false;
			}

			// Joins the volume with the receipt's relative location, for example "/" and
			// "usr/local/share/dotnet".
			var rootRuntimePath = Path.Combine (volume, location);

			if (!RootPathExists (ProductName, rootRuntimePath))
				return false;

			// Get the latest runtime version from the on-disk .version file.
			var versionFile = Path.Combine (rootRuntimePath, "shared", SharedAppName, sv, ".version");
			// The receipt version string doubles as the directory name under
			// shared/Microsoft.NETCore.App.
			bool isGood = IsGoodVersionInstalled (ProductName, sv, versionFile, updateVersion, out var installedVersion);

			// Stored before the check so NeedsUpdate still sees an outdated runtime version.
			InstalledVersion = installedVersion;
			if (!isGood)
				return false;

			// Get SDK version info from the package database.
			if (availableSdkVersion == null || availableSdkVersion.Major == 0) {
				// Reached when availableSdkVersion is null or holds the 0.0.0 fallback from
				// NeedsUpdate.
				Log.Debug ($"{ProductSDKName} available version not specified, will proceeed to install the package");
				return false;
			}

			// Embeds the full available version in the package ID, so 2.1.4 gives
			// com.microsoft.dotnet.dev.2.1.4.component.osx.x64.
			var sdkVersionPkgName = String.Format (SdkVersionPkgIDFormat, availableSdkVersion);
			string rootSdkPath;
			// If the SDK receipt is missing, the SDK is looked for under the runtime root instead.
			if (!GetPackageInfo (ProductSDKName, sdkVersionPkgName, out volume, out location, out sv)) {
				rootSdkPath = Path.Combine (rootRuntimePath, "sdk");
			} else
				rootSdkPath = Path.Combine (volume, location, "sdk");

			installedVersion = new Version (0, 0, 0, 0);
			var versionFiles = new List<string> ();
			if (!RootPathExists (ProductSDKName, rootSdkPath)) {
				Log.Debug ($"{ProductSDKName} root directory {rootSdkPath} does not exist, will proceed to install the package");
				return false;
			}

			// Each SDK subdirectory that contains a .version file becomes a candidate.
			foreach (var dir in Directory.EnumerateDirectories (rootSdkPath)) {
				var candidateSdkVersionFile = Path.Combine (dir, ".version");
				if (File.Exists (candidateSdkVersionFile))
					versionFiles.Add (candidateSdkVersionFile);				
			}

			// Check if any of the found SDK versions are >= than the required version.
			if (versionFiles.Count == 0) {
				Log.Debug ($"{ProductSDKName} installed version information not available, will proceed to install the package");
				return false;
			}

			versionFile = null;
			foreach (var f in versionFiles) {
				ParseVersionFromFile (f, out var fileVersion);
				// Strictly greater comparison means a tie keeps the first file found. Unparseable
				// files are skipped.
				if (fileVersion == null || fileVersion <= installedVersion)
					continue;
				installedVersion = fileVersion;
				versionFile = f;
			}

			isGood = IsGoodVersionInstalled (ProductSDKName, installedVersion.ToString (), versionFile, availableSdkVersion, out installedVersion);

			// Recorded even when the check fails, so IsAdditionalDownloadNeeded and NeedsUpdate
			// compare the real installed SDK.
			installedSdkVersion = installedVersion;
			if (!isGood)
				return false;

			return true;
		}

		/// <summary>
		/// On failure, v is left null and a warning is logged.
		/// </summary>
		bool ParseVersion (string sv, out Version v)
		{
			if (!Version.TryParse (sv, out v)) {
				Log.Warning (String.Format ("{0}: failed to parse string '{1}' as valid version", ProductName, sv));
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns true only when the manifest has extra elements and the named value is a non-null
		/// string. A manifest without extra elements returns false without logging.
		/// </summary>
		bool GetExtraUpdateField (string name, out string sv)
		{
			object o = null;
			sv = null;

			if (!Info.HasExtraElements)
				return false;

			if (!Info.ExtraElements.TryGetValue (name, out o) || o == null) {
				Log.Warning (String.Format ("{0}: manifest value '{1}' not found", ProductName, name));
				return false;
			}

			if (o is string s) {
				sv = s;
				return true;
			}

			Log.Debug (String.Format ("{0}: manifest value '{1}' is not a string", ProductName, name));
			return false;
		}
	}
}
