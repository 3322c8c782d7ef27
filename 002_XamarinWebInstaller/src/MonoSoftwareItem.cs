/*
 * Decides whether the Mono runtime must be installed by comparing the required version in
 * Info.Version with the version found under the Mono framework's Versions directory. NeedsUpdate
 * first marks the item as missing. It clears that only when the Current symlink there names a
 * version at least as new as the required one. A VERSION file inside the link target can override
 * that version. A second check scans the versioned subdirectories for an executable bin/mono and
 * picks the lowest version that meets the requirement.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using Mono.Unix;
using Mono.Unix.Native;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

namespace Xamarin.Web.Installer {
	public class MonoSoftwareItem : BaseSoftwareItem {
		private const string FrameworkBasePath = "/Library/Frameworks/Mono.framework/Versions";

		protected override string IconBaseName {
			get { return "mono"; }
		}

		public override string ShortServerName {
			get { return "Mono"; }
		}

		public override bool NeedsUpdate ()
		{
			Log.Info ("Checking whether Mono needs update/installation");

			Version updateVersion;
			Version currentVersion;

			// Start pessimistic so that any parse or lookup failure below leaves the item needing
			// installation with no installed version.
			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;

			// extract the version we need
			if (!Version.TryParse (Info.Version, out updateVersion)) {
				Log.Error ("Failed to parse Mono update version from '{0}'", Info.Version);
			} else if (IsCurrentMonoNewEnough (FrameworkBasePath, updateVersion, out currentVersion) || HasCorrectMonoVersion (FrameworkBasePath, updateVersion, out currentVersion)) {
				IsInstalled = true;
				NeedsInstall = false;
				InstalledVersion = currentVersion;
			}

			if (NeedsInstall) {
				Log.Info ("Mono {0} needs to be installed.", Info.Version);
			}

			return NeedsInstall;
		}

		bool IsCurrentMonoNewEnough (string frameworkBasePath, Version monoVersion, out Version currentVersion)
		{
			Log.Debug ("In IsCurrentMonoNewEnough");

			currentVersion = null;  // assume something went wrong until proven otherwise

			var current = Path.Combine (frameworkBasePath, "Current");
			Log.Debug ($"current == {current}");

			Stat current_stat;
			bool failure;
			// Whether or not a stat failure is logged, a Current entry that cannot be examined
			// means no version can be determined.
			if (!Utilities.GetFileStat (current, out current_stat, out failure)) {
				if (failure) {
					Log.Info ($"Unable to determine file type for '{current}'");
				}
				return false;
			}

			if (!current_stat.IsSymlink ()) {
				Log.Info ($"'{current}' is not a symbolic link to versioned Mono directory. Unable to determine Mono version.");
				return false;
			}

			var sb = new StringBuilder (2048);
			if (Syscall.readlink (current, sb) == -1) {
				Log.Info ($"Unable to read symbolic link '{current}'. {Stdlib.strerror (Stdlib.GetLastError ())}");
				return false;
			}

			Log.Debug ($"current symlink: {sb}");

			// The last path segment of the link target is taken as the version: a target ending in
			// Versions/4.8.1 gives 4.8.1, while a name like 4.8.1-beta fails to parse and the
			// check returns false.
			var mono_version = Path.GetFileName (sb.ToString ());
			Log.Debug ($"file name: {mono_version}");
			if (!Version.TryParse (mono_version, out currentVersion)) {
				Log.Info ($"Error parsing Mono version from '{mono_version}'");
				return false;
			}
			Log.Debug ($"parsed version: {currentVersion}");

			var version_filename = Path.Combine (sb.ToString (), "VERSION");
			// When present, the VERSION file overrides the folder name. Unparseable content
			// returns false, because TryParse nulls currentVersion, while a read exception keeps
			// the folder-name version.
			if (File.Exists (version_filename)) {
				Log.Info ($"Reading Mono version from '{version_filename}'");
				try {
					var text = File.ReadAllText (version_filename);
					if (!Version.TryParse (text, out currentVersion)) {
						Log.Info ($"Error parsing Mono version from '{text}'");
						return false;
					}
				} catch (Exception e) {
					Log.Error ($"Could not read Mono version from '{version_filename}', falling back on {currentVersion}.\nError details: {e}");
				}
			}

			// symlink at /Library/Frameworks/Mono.framework/Versions/Current with valid version
			// so Mono is _at_least_ that version (unless it moves later ... )

			return currentVersion >= monoVersion;
		}

		/// <summary>
		/// Looks for the required version's own directory first, then falls back to scanning. For
		/// example, with 4.6.2, 5.0.1 and 5.2.0 installed and 5.0 required, it reports 5.0.1.
		/// </summary>
		bool HasCorrectMonoVersion (string frameworkBasePath, Version monoVersion, out Version installedVersion)
		{
			installedVersion = null;

			// Needed because EnumerateDirectories below throws on a missing directory.
			if (!Directory.Exists (frameworkBasePath)) {
				Log.Info ("Mono framework directory not found.");
				return false;
			}

			// check for correct build of Mono in preferred directory
			var monoVersionStr = monoVersion.ToString ();
			var frameworkPath = Path.Combine (frameworkBasePath, monoVersionStr);

			if (Directory.Exists (frameworkPath)) {
				if (IsMonoReallyAtPath (frameworkPath)) {
					installedVersion = Version.Parse (monoVersionStr);
					Log.Info ("Mono version {0} was found in {1}", monoVersionStr, frameworkBasePath);
					return true;
				} else {
					Log.Info ("Mono version {0} not found in {1}", monoVersionStr, frameworkBasePath);
				}
			}

			// no correct build of Mono at preferred location, check for other builds
			var installedVersions = new List<Version> ();
			foreach (var directory in Directory.EnumerateDirectories (frameworkBasePath)) {
				Version version;
				// A directory counts only if it holds an executable bin/mono and its name parses
				// as a version, so an entry named Current is skipped.
				if (IsMonoReallyAtPath (directory) && Version.TryParse (Path.GetFileName (directory), out version)) {
					installedVersions.Add (version);
				}
			}

			if (installedVersions.Count == 0)
				return false;

			// An ascending sort makes the first match in the loop the smallest sufficient version.
			installedVersions.Sort ();

			// check if any installed versions are greater or equal to the version we need
			for (var i = 0; i < installedVersions.Count; i++) {
				var candidateVersion = installedVersions [i];

				if (candidateVersion >= monoVersion) {
					Log.Info ("Mono version {0} found at {1}", candidateVersion, frameworkBasePath);
					installedVersion = candidateVersion;
					return true;
				}
			}

			return false;
		}

		string GetMonoBinaryPath (string basePath)
		{
			return Path.Combine (basePath, "bin", "mono");
		}

		/// <summary>
		/// A directory counts as a Mono install only when path/bin/mono passes the executable
		/// check.
		/// </summary>
		bool IsMonoReallyAtPath (string path)
		{
			var monoBin = GetMonoBinaryPath (path);

			// check for main mono exe
			if (!Utilities.IsFileExecutable (monoBin, "Mono", false))
				return false;

			Log.Info ("Mono runtime found in {0}", path);
			return true;
		}
	}
}
