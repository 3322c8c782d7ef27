/*
 * Decides whether the .NET Core 2.x runtime and SDK must be installed. It asks pkgutil for package
 * receipts and reads `.version` files under the install root, then compares what it finds with the
 * runtime version and the SdkVersion extra field of the update manifest. NeedsUpdate resets state,
 * reads the available SDK version and calls Detect. Detect fills InstalledVersion and
 * installedSdkVersion through GetPackageInfo, RootPathExists and IsGoodVersionInstalled.
 * IsAdditionalDownloadNeeded reads the fields that NeedsUpdate leaves behind, so its answer
 * reflects the most recent NeedsUpdate call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using Xamarin.Installer.Common;
using Utilities = Xamarin.Web.Installer.Utils.Utilities;

namespace Xamarin.Web.Installer.Installer {
	public class DotnetCore20 : BaseSoftwareItem {
		/// <summary>
		/// Compared with the running OS version by MeetsMinOSRequirements; ToString(2) in
		/// MinRequiredOSXVersionString keeps only major.minor, giving "10.12 (Sierra)".
		/// </summary>
		public static Version MinRequiredOSXVersion = new Version (10, 12);
		static string MinRequiredOSXVersionCode = "Sierra";

		const string ProductName = ".NET Core 2.x";
		const string ProductSDKName = ".NET Core 2.x SDK";
		const string RuntimeInfoPkgID = "com.microsoft.dotnet.sharedhost.component.osx.x64";
		/// <summary>
		/// Filled with availableSdkVersion, so an SDK version of 2.1.4 gives the receipt ID
		/// com.microsoft.dotnet.dev.2.1.4.component.osx.x64.
		/// </summary>
		const string SdkVersionPkgIDFormat = "com.microsoft.dotnet.dev.{0}.component.osx.x64";
		const string SharedAppName = "Microsoft.NETCore.App";
		const string PkgUtilPath = "/usr/sbin/pkgutil";

		/// <summary>
		/// Set by Detect; stays null when no SDK was found or detection stopped before the SDK
		/// check.
		/// </summary>
		Version installedSdkVersion;
		/// <summary>
		/// Comes from the manifest's SdkVersion field, or 0.0.0 when that field is missing or
		/// unparseable.
		/// </summary>
		Version availableSdkVersion;

		public DotnetCore20 () : base ()
		{
		}

		public static string MinRequiredOSXVersionString {
			get {
				return MinRequiredOSXVersion.ToString (2) + " (" + MinRequiredOSXVersionCode + ")";
			}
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

			// Resets state so that a detection that fails early reports "needs install" rather
			// than keeping results from an earlier call.
			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;
			installedSdkVersion = null;

			string sv;
			// The 0.0.0 fallback has Major 0, which Detect treats as unspecified, so a missing
			// SdkVersion always forces installation.
			if (!GetExtraUpdateField ("SdkVersion", out sv) || !ParseVersion (sv, out availableSdkVersion))
				availableSdkVersion = new Version (0, 0, 0);
			
			string availableStr = Info.Version;
			if (String.IsNullOrEmpty (availableStr)) {
				Log.Info (String.Format ("Version of {0} is not a string", ProductName));
			} else {
				Version updateVersion;

				// If the manifest version cannot be parsed, or Detect returns false, NeedsInstall
				// keeps the true set above.
				if (!Version.TryParse (availableStr, out updateVersion)) {
					Log.Error (String.Format ("Failed to parse new {0} version from '{1}'", ProductName, availableStr));
				} else if (Detect (updateVersion)) {
					// Detect returns true only after finding both runtime and SDK no older than
					// the available versions, so this evaluates to false in that case and only
					// restates the condition.
					NeedsInstall = 
						     installedSdkVersion == null ||
						     installedSdkVersion < availableSdkVersion ||
						     InstalledVersion == null ||
						     InstalledVersion < updateVersion;
				}
			}

			if (NeedsInstall)
				Log.Info (String.Format ("{0} {1} needs to be installed.", ProductName, Info.Version));

			// && binds tighter than ||, so the item counts as installed when either the runtime or
			// the SDK was detected with Major above zero, even if it is outdated.
			IsInstalled = InstalledVersion != null && InstalledVersion.Major > 0 || installedSdkVersion != null && installedSdkVersion.Major > 0;

			return NeedsInstall;
		}

		/// <summary>
		/// For a manifest additional URL whose Url matches case-insensitively and whose Id is
		/// exactly "sdk", a download is needed only when the SDK is missing or older than the
		/// available one. Every other URL defers to the base class. Before any NeedsUpdate call
		/// installedSdkVersion is null, so the sdk download is reported as needed.
		/// </summary>
		protected override bool IsAdditionalDownloadNeeded (string url)
		{
			List<AdditionalUrl> urls = Info.AdditionalUrls;

			if (urls == null || urls.Count == 0)
				return base.IsAdditionalDownloadNeeded (url);

			foreach (var au in urls) {
				if (au == null || string.IsNullOrEmpty (au.Url))
					continue;

				if (string.Compare (url, au.Url, StringComparison.OrdinalIgnoreCase) != 0)
					continue;

				if (string.Compare ("sdk", au.Id, StringComparison.Ordinal) != 0)
					continue;

				return installedSdkVersion == null || installedSdkVersion < availableSdkVersion;
			}

			return base.IsAdditionalDownloadNeeded (url);
		}
		
		public bool MeetsMinOSRequirements ()
		{
			return Utilities.OSInformation.Version >= MinRequiredOSXVersion;
		}

		/// <summary>
		/// Runs pkgutil --pkg-info and scans "name: value" lines for volume, location and version,
		/// with field names matched case-insensitively and the value taken as the trimmed text
		/// after the first colon. It fails on a non-zero exit code, empty output, or a missing
		/// version or location. An empty volume becomes "/".
		/// </summary>
		bool GetPackageInfo (string productName, string pkgId, out string volume, out string location, out string version)
		{
			volume = null;
			location = null;
			version = null;

			int exitCode;

			string sout = CommonUtilities.RunCommand (PkgUtilPath, out exitCode, "--pkg-info", pkgId);
			string info = sout == null ? null : sout.Trim ();

			if (exitCode != 0) {
				Log.Debug (String.Format ("{0} package with ID {1} not found. Assuming {0} is not installed", productName, pkgId));
				return false;
			}
			
			if (String.IsNullOrEmpty (info)) {
				Log.Debug (String.Format ("{0} package with ID {1} found but unable to obtain information about it, will proceed to install the package", productName, pkgId));
				return false;
			}

			var lines = info.Split ('\n');
			string line = null;
			string fieldName = null;
			int colon = 0;

			// Both lambdas capture line, colon and fieldName, which the loop updates before each
			// call, so they always read the current line.
			Func<string> getValue = () => line.Substring (colon + 1).Trim ();
			Func<string, bool> isField = (string name) =>
				String.Compare (name, fieldName, StringComparison.OrdinalIgnoreCase) == 0;
			
			foreach (string l in lines) {
				line = l.Trim ();
				if (String.IsNullOrEmpty (line))
					continue;
				
				colon = line.IndexOf (':');
				if (colon < 0)
					continue;

				fieldName = line.Substring (0, colon);
				if (isField ("volume")) {
					volume = getValue ();
				} else if (isField ("location")) {
					location = getValue ();
				} else if (isField ("version")) {
					version = getValue ();
				}

				// A later occurrence of a field overwrites an earlier one until all three fields
				// have been seen; after that the scan stops.
				if (volume != null && location != null && version != null)
					break;
			}
			
			if (String.IsNullOrEmpty (version)) {
				Log.Debug (String.Format ("{0} package with ID {1} found but information about its version is not available, will proceed to install the package", productName, pkgId));
				return false;
			}
			
			if (String.IsNullOrEmpty (location)) {
				Log.Debug (String.Format ("{0} package with ID {1} found but information about its location is incomplete, will proceed to install the package", productName, pkgId));
				return false;
			}

			if (String.IsNullOrEmpty (volume))
				volume = "/";
			
			return true;
		}

		/// <summary>
		/// The version is taken from the second line of the file. The result is null when the file
		/// is missing, has fewer than two lines, or holds an unparseable value; File.Exists also
		/// returns false for a null path.
		/// </summary>
		void ParseVersionFromFile (string versionFilePath, out Version parsedVersion)
		{
			parsedVersion = null;
			if (!File.Exists (versionFilePath))
				return;

			var contents = File.ReadAllLines (versionFilePath);
			if (contents.Length < 2)
				return;

			ParseVersion (contents[1].Trim (), out parsedVersion);
		}

		/// <summary>
		/// Chooses the larger of the package-reported version and the file version; for example, a
		/// primary of 2.0.0 and a file version of 2.0.5 give 2.0.5. It returns false when neither
		/// can be parsed or when updateVersion is newer, and installedVersion is still set in the
		/// second case.
		/// </summary>
		bool IsGoodVersionInstalled (string productName, string primaryVersion, string versionFilePath, Version updateVersion, out Version installedVersion)
		{
			installedVersion = null;

			Version fileVersion = null;

			ParseVersionFromFile (versionFilePath, out fileVersion);
			if (!ParseVersion (primaryVersion, out installedVersion)) {
				Log.Debug (String.Format ("Unable to parse {0} version from package information string '{1}'", productName, primaryVersion));

				if (fileVersion != null) {
					Log.Debug (String.Format ("Will use package version read from '{0}' for comparison, {1}", versionFilePath, fileVersion));
					installedVersion = fileVersion;
				} else {
					Log.Debug (String.Format ("Unable to determine {0} package version, will proceed to install the package", productName));
					return false;
				}
			} else if (fileVersion != null && installedVersion < fileVersion) {
				Log.Debug (String.Format ("{0} version obtained from the OS ({1}) is older than one read from the package contents ({2}), will use the latter for comparison", productName, primaryVersion, fileVersion));
				installedVersion = fileVersion;
			}
			
			if (installedVersion == null || updateVersion > installedVersion) {
				if (installedVersion == null)
					Log.Debug (String.Format ("Unable to determine {0} version, will proceed to install the package", productName));
				else
					Log.Debug (String.Format ("Installed {0} version {1} is older than the available version {2}", productName, installedVersion, updateVersion));

				return false;
			}

			return true;
		}

		bool RootPathExists (string productName, string rootPath)
		{
			if (!Directory.Exists (rootPath)) {
				Log.Debug (String.Format ("{0} package with ID {1} found in the system database but package directory '{2}' does not exist, will proceed to install the package", productName, RuntimeInfoPkgID, rootPath));
				return false;
			}

			return true;
		}

		/// <summary>
		/// Checks the runtime first, then the SDK, and returns true only when both are present and
		/// current; any missing piece returns false, which means install.
		/// </summary>
		bool Detect (Version updateVersion)
		{
			string volume = null;
			string location = null;
			string version = null;

			if (!GetPackageInfo (ProductName, RuntimeInfoPkgID, out volume, out location, out version))
				return false;

			string runtimeRoot = Path.Combine (volume, location);
			if (!RootPathExists (ProductName, runtimeRoot))
				return false;

			// For example, runtimeRoot/shared/Microsoft.NETCore.App/2.0.5/.version when pkgutil
			// reports version 2.0.5.
			var versionFile = Path.Combine (runtimeRoot, "shared", SharedAppName, version, ".version");
			Version installedVersion;
			bool goodVersion = IsGoodVersionInstalled (ProductName, version, versionFile, updateVersion, out installedVersion);
			// Assigned before the result is checked, so an outdated runtime still sets
			// InstalledVersion and counts toward IsInstalled.
			InstalledVersion = installedVersion;
			if (!goodVersion)
				return false;

			// Check for SDK version
			if (availableSdkVersion == null || availableSdkVersion.Major == 0) {
				Log.Debug (String.Format ("{0} available version not specified, will proceeed to install the package", ProductSDKName));
				return false;
			}

			string sdkRootBasePath;
			string sdkId = String.Format (SdkVersionPkgIDFormat, availableSdkVersion);
			if (!GetPackageInfo (ProductSDKName, sdkId, out volume, out location, out version)) {
				// As stated by the docs (https://docs.microsoft.com/en-us/dotnet/core/tools/dotnet-install-script), the sdk is installed in
				// the same folder as the runtime
				sdkRootBasePath = Path.Combine (runtimeRoot, "sdk");
			} else {
				// The SDK's own receipt supplies its root when it exists.
				sdkRootBasePath = Path.Combine (volume, location, "sdk");
			}

			installedVersion = new Version (0, 0, 0, 0);
			var versionFiles = new List<string> ();

			if (!RootPathExists (ProductSDKName, sdkRootBasePath)) {
				Log.Debug (String.Format ("{0} root directory {1} does not exist, will proceed to install the package", ProductSDKName, sdkRootBasePath));
				return false;
			}
			// Every top-level subdirectory of sdk that contains a .version file counts as one
			// installed SDK.
			foreach (var dir in Directory.EnumerateDirectories (sdkRootBasePath, "*", SearchOption.TopDirectoryOnly)) {
				var file = Path.Combine (dir, ".version");
				if (!File.Exists (file))
					continue;
				versionFiles.Add (file);
			}

			if (versionFiles.Count == 0) {
				Log.Debug (String.Format ("{0} installed version information not available, will proceed to install the package", ProductSDKName));
				return false;
			}

			string availableVersionFile = null;
			foreach (var vf in versionFiles) {
				Version fileVersion;

				ParseVersionFromFile (vf, out fileVersion);
				// With <=, a later file with an equal version does not replace the first.
				if (fileVersion == null || fileVersion <= installedVersion)
					continue;

				installedVersion = fileVersion;
				availableVersionFile = vf;
			}

			goodVersion = IsGoodVersionInstalled (ProductSDKName, installedVersion.ToString (), availableVersionFile, availableSdkVersion, out installedVersion);
			installedSdkVersion = installedVersion;
			if (!goodVersion)
				return false;

			return true;
		}

		/// <summary>
		/// Wraps Version.TryParse so that each parse failure is logged with the product name.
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
		/// Returns the manifest extra element as a string; it returns false when there are no
		/// extras or when the key is absent, null or not a string.
		/// </summary>
		bool GetExtraUpdateField (string name, out string sv)
		{
			sv = null;

			if (!Info.HasExtraElements)
				return false;

			object maybeValue;
			if (!Info.ExtraElements.TryGetValue (name, out maybeValue) || maybeValue == null) {
				Log.Warning (String.Format ("{0}: manifest value '{1}' not found", ProductName, name));
				return false;
			}

			string rawVersion = maybeValue as string;
			if (rawVersion == null) {
				Log.Debug (String.Format ("{0}: manifest value '{1}' is not a string", ProductName, name));
				return false;
			}

			sv = rawVersion;
			return true;
		}
	}
}
