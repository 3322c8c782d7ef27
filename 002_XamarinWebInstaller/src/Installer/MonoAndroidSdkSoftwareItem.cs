/*
 * Describes the Android SDK extension to the installer. It gives the shared SDK base class the
 * extension's files, MSBuild items and icon, and reads the installed version from
 * /Developer/MonoAndroid. It decides whether an install is needed by looking for an executable
 * Mono cross runtime, first under the framework directory and then under the older location.
 * Install wraps the base install and, in offline mode, keeps a marker file in /tmp for as long as
 * the install runs.
 */
using System;
using System.IO;

using Xamarin.Utilities;

using Xamarin.Installer;

namespace Xamarin.Web.Installer.Installer
{
	
	public class MonoAndroidSdkSoftwareItem : XamarinSDKSoftwareItemBase
	{
		const string CODE_POINT = "MfA";
		static readonly string [] mfaMSBuildTools = new string [] {
			"Xamarin.Android.Bindings.targets",
			"Xamarin.Android.Build.Tasks.dll",
			"Xamarin.Android.CSharp.targets",
			"Xamarin.Android.Common.targets"
		};

		static readonly string [] mfaExtensionFiles = new string [] {
			Path.Combine ("usr", "bin", "smcs"),
			Path.Combine ("usr", "lib", "libmono-android.debug.dylib"),
			Path.Combine ("usr", "lib", "libmonosgen-2.0.dylib"),
		};

		/// <summary>
		/// Runtime paths relative to the framework's Versions/Current directory, which Detect
		/// checks first.
		/// </summary>
		static readonly string [] mfaMonoRuntimes = new string [] {
			Path.Combine ("lib", "xbuild", "Xamarin", "Android", "Darwin", "cross-arm"),
			Path.Combine ("lib", "xbuild", "Xamarin", "Android", "Darwin", "cross-x86"),
		};

		/// <summary>
		/// Older runtime paths relative to /Developer/MonoAndroid, checked only when none of the
		/// newer paths gives an executable.
		/// </summary>
		static readonly string [] oldMfaMonoRuntimes = new string [] {
			Path.Combine ("usr", "bin", "cross-arm"),
			Path.Combine ("usr", "bin", "cross-x86"),
		};

		protected override string IconBaseName
		{
			get
			{
				return "icon-row-android";
			}
		}

		public override string ShortServerName
		{
			get
			{
				return "Xamarin";
			}
		}

		protected override string ExtensionName
		{
			get
			{
				return "Xamarin.Android";
			}
		}

		public override void UserInteractionComplete (IUserInteractionState state)
		{
			base.UserInteractionComplete (state);
		}
		
		protected override string[] ExtensionFiles
		{
			get
			{
				return mfaExtensionFiles;
			}
		}

		protected override string[] MSBuildFiles
		{
			get
			{
				return mfaMSBuildTools;
			}
		}

		protected override string MSBuildProductRootDirName
		{
			get
			{
				return "Android";
			}
		}

		protected override bool GetExtensionVersion (out string extensionVersion, out Version version)
		{
			extensionVersion = null;
			version = null;
			string versionPath = Path.Combine (new string (Path.DirectorySeparatorChar, 1), "Developer", "MonoAndroid", "Version");
			if (!File.Exists (versionPath)) {
				Log.Info ("Version information for {0} is unavailable", ExtensionName);
				return false;
			}

			string versionRevPath = Path.Combine (new string (Path.DirectorySeparatorChar, 1), "Developer", "MonoAndroid", "Version.rev");
			string rev = null;
			if (!File.Exists (versionRevPath))
				Log.Warning ("Could not determine Xamarin.Android revision, version comparison will be inaccurate.");
			else
				rev = (File.ReadAllText (versionRevPath) ?? String.Empty).Trim ();
			if (String.IsNullOrEmpty (rev))
				rev = "0";

			string ver = (File.ReadAllText (versionPath) ?? String.Empty).Trim ();
			if (String.IsNullOrEmpty (ver)) {
				Log.Info ("Version information for {0} is invalid", ExtensionName);
				return false;
			}

			// Add MSBuild's 4th element
			ver = ver + "." + rev;
			if (!Version.TryParse (ver, out version)) {
				Log.Info ("Invalid {0} version format", ExtensionName);
				return false;
			}

			extensionVersion = ver;
			return true;
		}

		/// <summary>
		/// Sets path to each candidate that exists and is executable for the OS architecture, so
		/// when several match, the last one in runtimePaths wins. When none match, path keeps its
		/// incoming value, and the caller's null check depends on that.
		/// </summary>
		void FindRuntime (ref string path, string basePath, string[] runtimePaths)
		{
			foreach (string p in runtimePaths) {
				string candidate = Path.Combine (basePath, p);
				if (File.Exists (candidate) && Utilities.IsFileExecutable (candidate, "Mono runtime")) {
					Log.Info ("Found Mono runtime for Xamarin.Android: {0}", candidate);
					path = candidate;
				}
			}
		}

		protected override bool Detect ()
		{
			// When the base check returns true, detection ends here with false and skips the
			// directory and runtime checks.
			if (base.Detect ())
				return false;
			string basePath = Path.Combine (new string (Path.DirectorySeparatorChar, 1), "Developer", "MonoAndroid");
			string anFbasePath = Path.Combine (new string (Path.DirectorySeparatorChar, 1), "Library", "Frameworks", "Xamarin.Android.framework", "Versions", "Current");
			// Either the old base directory or the framework base directory is enough to go on to
			// the runtime search.
			if (!Directory.Exists (basePath) && !Directory.Exists (anFbasePath)) {
				Log.Info ("Base {0} directory not found.", ExtensionName);
				this.NeedsInstall = true;
				return false;
			}

			string brandedExePath = null;
			FindRuntime (ref brandedExePath, anFbasePath, mfaMonoRuntimes);
			if (brandedExePath == null) {
				Log.Info ("Mono runtime not found. Falling back onto old versions paths.");
				FindRuntime (ref brandedExePath, basePath, oldMfaMonoRuntimes);
			}

			if (brandedExePath == null) {
				Log.Info ("Mono runtime not found.");
				this.NeedsInstall = true;
				return false;
			}

			// Reached only when a runtime was found, so the result is whatever NeedsInstall
			// already holds.
			return NeedsInstall;
		}

		public override bool Install (uint tryNumber)
		{
			// Records whether this call made the marker, so a marker that existed before the call
			// is never deleted.
			bool createdHeadlessMarker = false;
			if (InstallationState.Instance.OfflineMode && !File.Exists ("/tmp/MONODROID_HEADLESS_INSTALL")) {
				try {
					using (StreamWriter sw = File.CreateText ("/tmp/MONODROID_HEADLESS_INSTALL")) {
						sw.WriteLine ("Xamarin Unified Installer");
						// Set only after the write succeeds, so a failed create or write leaves
						// the flag false, and that error is ignored.
						createdHeadlessMarker = true;
					}
				} catch {
					// we don't care
				}
			}

			try {
				return base.Install (tryNumber);
			} finally {
				// Runs whether the base install returns or throws.
				if (createdHeadlessMarker && File.Exists ("/tmp/MONODROID_HEADLESS_INSTALL")) {
					try {
						File.Delete ("/tmp/MONODROID_HEADLESS_INSTALL");
					} catch {
						// we don't care
					}
				}
			}
		}
	}
}
