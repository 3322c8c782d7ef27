/*
 * Decides whether an SDK add-on must be installed by checking, in order, a build directory and the
 * extension files in it, then the build tool files under the Mono framework, and finally comparing
 * the offered version in Info.Version with the installed one a subclass reports. NeedsUpdate sets
 * NeedsInstall to true before running Detect, so every early return leaves an install pending, and
 * only the final version comparison can clear it. Subclasses supply the file lists and the
 * directory name.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Xamarin.Web.Installer.Installer
{
	public abstract class XamarinSDKSoftwareItemBase : BaseSoftwareItem
	{
		protected abstract string ExtensionName { get; }
		protected abstract string[] ExtensionFiles { get; }
		protected abstract string[] MSBuildFiles { get; }
		protected abstract string MSBuildProductRootDirName { get; }

		public override bool NeedsUpdate ()
		{
			Log.Info ("Checking whether {0} SDK needs installation/updating", ExtensionName);

			// This default means any early return from Detect reports that an install is needed.
			NeedsInstall = true;
			Detect ();

			if (NeedsInstall) {
				CheckIfVsIsRunning ();
				Log.Info ("{0} SDK {1} requires installation.", ExtensionName, Info.Version);
			}

			return NeedsInstall;
		}

		protected bool SdkMissing { get; set; }

		protected void CheckIfVsIsRunning ()
		{
		}

		protected virtual bool Detect ()
		{
			// Stays true for every return before all build tool files are found.
			SdkMissing = true;

			// Check for extension files
			string msbuildLocation = Path.Combine (Path.DirectorySeparatorChar + "Developer", "MonoAndroid");
			if (string.IsNullOrEmpty (msbuildLocation) || !Directory.Exists (msbuildLocation)) {
				Log.Info ("{0} build files not found.", ExtensionName);
				return false;
			}

			foreach (string extFile in ExtensionFiles) {
				string path = Path.Combine (msbuildLocation, extFile);
				if (!File.Exists (path)) {
					Log.Debug ("{0} extension files not found ('{1}' is missing", ExtensionName, path);
					return false;
				}
			}

			// Check for mono files
			string filePath;
			string monoDir = Path.Combine (Path.DirectorySeparatorChar + "Library", "Frameworks", "Mono.framework", "External", "xbuild", "Xamarin", MSBuildProductRootDirName);
			bool msbuildMissing = false;
			// Checks every file and logs each missing one before returning, rather than stopping
			// at the first.
			foreach (string binFile in MSBuildFiles) {

				filePath = Path.Combine (monoDir, binFile);
				if (!File.Exists (filePath)) {
					Log.Debug ("{0} build tools not found ('{1}' is missing)", ExtensionName, filePath);
					msbuildMissing = true;
				}
			}

			if (msbuildMissing) {
				return false;
			}
			// Minor hack for now - we're calling the SDK missing state
			// if we write the files but don't find the msbuild files
			// so that the SDK versions doesn't get cached
			SdkMissing = false;

			Version xamarinSDKVersion = null;
			if (!Version.TryParse (Info.Version, out xamarinSDKVersion)) {
				Log.Error ("Failed to parse new {0} SDK version from '{1}'", ExtensionName, Info.Version);
				return false;
			}

			string extensionVersion;
			Version version;
			if (!GetExtensionVersion (out extensionVersion, out version)) {
				// no version, needs installation
				IsInstalled = false;
				NeedsInstall = true;
				return false;
			}

			if (string.IsNullOrEmpty (extensionVersion)) {
				IsInstalled = false;
				NeedsInstall = true;
			} else {
				// A version already produced by GetExtensionVersion is used as is, and the string
				// is parsed only when none was given.
				if (version == null && !Version.TryParse (extensionVersion, out version)) {
					Log.Error ("Failed to parse previous {0} SDK version from '{1}'", ExtensionName, extensionVersion);
					return false;
				}

				InstalledVersion = version;
				IsInstalled = true;
				// Offered 2.1 against installed 2.0 gives true, while equal versions give false,
				// since SdkMissing was cleared above.
				NeedsInstall = (xamarinSDKVersion > version) || SdkMissing;
			}

			return NeedsInstall;
		}

		/// <summary>
		/// Returning false here makes Detect mark the SDK as not installed unless a subclass
		/// overrides this.
		/// </summary>
		protected virtual bool GetExtensionVersion (out string extensionVersion, out Version version)
		{
			extensionVersion = null;
			version = null;

			return false;
		}
	}
}
