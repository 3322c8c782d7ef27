/*
 * Decides whether the profiler must be installed by comparing the version offered in Info with the
 * version read from the installed app bundle's Info.plist. NeedsUpdate resets its state and calls
 * Detect; it compares versions only when detection succeeds and the offered version parses, and
 * otherwise NeedsInstall stays true. Detect reads the short version string and gets a revision
 * either from the text after '-' or from CFBundleVersion. The static constructor fixes both paths
 * once.
 */
using System;
using System.IO;
using Xamarin.Installer.Common;
using Xamarin.MacDev;

namespace Xamarin.Web.Installer.Installer
{
	public class ProfilerSoftwareItem : BaseSoftwareItem
	{
		const string ProductName = "Xamarin Profiler";

		static readonly string AppPath;
		static readonly string PlistPath;

		public override string ShortServerName { get { return "Xamarin"; } }

		protected override string IconBaseName { get { return "profiler"; } }

		public override bool NeedsUpdate()
		{
			Log.Info (string.Format ("Checking whether {0} needs to be installed/update", ProductName));

			// Resetting first means a repeated call never keeps results from an earlier check.
			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;

			string versionStr = Info.Version;
			// An empty offered version skips detection entirely, so the item reports that it needs
			// installing.
			if (!string.IsNullOrEmpty (versionStr)) {
				Version profilerVersion;
				if (Detect (out profilerVersion)) {
					IsInstalled = true;
					InstalledVersion = profilerVersion;

					Version newVersion;
					// If the offered version cannot be parsed, the item is marked installed but
					// NeedsInstall stays true.
					if (!Version.TryParse (versionStr, out newVersion)) {
						Log.Error (string.Format ("Failed to parse new {0} version from '{1}'",
							ProductName, versionStr));
					} else {
						// An equal or older offered version means no install is needed.
						NeedsInstall = newVersion > profilerVersion;
					}
				}
			} else {
				Log.Info (string.Format ("Version of {0} is not a string", ProductName));
			}

			if (NeedsInstall)
				Log.Info (string.Format ("{0} {1} needs to be installed.", ProductName, Info.Version));

			return NeedsInstall;
		}

		/// <summary>
		/// Returns false with profilerv null on any missing file, unreadable plist or unparsable
		/// text, and logs each failure.
		/// </summary>
		bool Detect (out Version profilerv)
		{
			profilerv = null;

			if (!Directory.Exists (AppPath)) {
				Log.Info (string.Format ("{0} app directory not found at '{1}'",
					ProductName, AppPath));
				return false;
			}
			if (!File.Exists (PlistPath)) {
				Log.Info (string.Format ("{0} app info not found at '{1}'. Cannot read version information",
					ProductName, PlistPath));
				return false;
			}

			PDictionary plist = null;
			// A null plist counts as a failure even when loading reports success.
			if (!Utilities.LoadPlist (PlistPath, out plist) || plist == null) {
				Log.Info (string.Format ("Unable to read {0} information file '{1}'",
					ProductName, PlistPath));
				return false;
			}

			PString shortVersion;
			if (!plist.TryGetValue ("CFBundleShortVersionString", out shortVersion) || shortVersion == null ||
				string.IsNullOrEmpty (shortVersion.Value)) {
				Log.Info (string.Format ("{0}: no bundle version found.", ProductName));
				return false;
			}

			int r, revPos;
			Version v = null;

			// In 2.3, the CFBundleShortVersionString is x.y.z-<revision>.
			// In 2.2, the CFBundleShortVersionString is x.y.z and the CFBundleVersion is the revision
			revPos = shortVersion.Value.IndexOf ('-');
			// Without a '-', the revision must come from CFBundleVersion as an integer.
			if (revPos < 0) {
				Log.Info (string.Format ("Unexpected {0} version format: '{1}'", ProductName, shortVersion.Value));
				PString fullVersion;
				if (!plist.TryGetValue ("CFBundleVersion", out fullVersion) || fullVersion == null ||
					string.IsNullOrEmpty (fullVersion.Value)) {
					Log.Info (string.Format ("{0}: no bundle revision found.", ProductName));
					return false;
				}

				if (!int.TryParse (fullVersion.Value, out r)) {
					Log.Info (string.Format ("Unable to parse {0} revision number from version string '{1}'",
						ProductName, fullVersion.Value));
					return false;
				}

				if (!Version.TryParse (shortVersion.Value, out v)) {
					Log.Info (string.Format ("Unable to parse {0} version info from string '{1}'", ProductName, shortVersion.Value));
					return false;
				}
			} else {
				// For "2.3.1-45", revPos is 5, so r is 45 and the version text is "2.3.1".
				if (!int.TryParse (shortVersion.Value.Substring (revPos + 1), out r)) {
					Log.Info (string.Format ("Unable to parse {0} revision number from version string '{1}'",
						ProductName, shortVersion.Value));
					return false;
				}

				if (!Version.TryParse (shortVersion.Value.Substring (0, revPos), out v)) {
					Log.Info (string.Format ("Unable to parse {0} version info from string '{1}'", ProductName, shortVersion.Value));
					return false;
				}
			}

			// Combines the parsed version with the revision number.
			profilerv = v.CloneValidVersion (revision: r);
		
			return true;
		}

		static ProfilerSoftwareItem ()
		{
			// Builds the absolute path /Applications/Xamarin Profiler.app from the root separator.
			AppPath = Path.Combine (Path.DirectorySeparatorChar.ToString (), "Applications", "Xamarin Profiler.app");
			PlistPath = Path.Combine (AppPath, "Contents", "Info.plist");
		}
	}
}
