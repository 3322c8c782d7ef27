/*
 * Decides whether the Workbooks app in /Applications needs installing by comparing its bundle
 * version with the available one. NeedsUpdate assumes an install is needed. It clears that only
 * when Detect reads a parsable installed version and the available version parses and is not
 * newer.
 */
using System;
using System.IO;

using Xamarin.Installer.Common;
using Xamarin.MacDev;

namespace Xamarin.Web.Installer.Installer
{
	public class WorkbooksSoftwareItem : BaseSoftwareItem
	{
		const string ProductName = "Xamarin Workbooks";

		static readonly string AppPath;
		static readonly string PlistPath;

		/// <summary>
		/// Builds the /Applications/Xamarin Workbooks.app path and its Contents/Info.plist path
		/// once.
		/// </summary>
		static WorkbooksSoftwareItem ()
		{
			AppPath = Path.Combine (Path.DirectorySeparatorChar.ToString (), "Applications", "Xamarin Workbooks.app");
			PlistPath = Path.Combine (AppPath, "Contents", "Info.plist");
		}

		public override string ShortServerName {
			get {
				return "Xamarin";
			}
		}

		protected override string IconBaseName {
			get { return "icon-row-workbooks"; }
		}

		public override bool NeedsUpdate () {
			Log.Info ($"Checking whether {ProductName} needs to be installed/update");

			IsInstalled = false;
			// Stays true when the available version is empty, when the app is not detected, or
			// when the available version will not parse.
			NeedsInstall = true;
			InstalledVersion = null;

			var availableVersionString = (string)Info.Version;
			if (string.IsNullOrEmpty (availableVersionString)) {
				Log.Info ($"Version of {ProductName} is not a string");
			} else {
				if (Detect (out var localAddinVersion)) {
					IsInstalled = true;
					InstalledVersion = localAddinVersion;
					if (!Version.TryParse (availableVersionString, out var availableVersion)) {
						Log.Error ($"Failed to parse new {ProductName} version from '{availableVersionString}'");
					} else {
						// Example: installed 1.4 with 1.5 available gives true, while equal
						// versions give false.
						NeedsInstall = availableVersion > localAddinVersion;
					}
				}
			}

			if (NeedsInstall) {
				Log.Info ($"{ProductName} {Info.Version} needs to be installed.");
			}

			return NeedsInstall;
		}

		/// <summary>
		/// Returns true with a version only when the app folder, its Info.plist and a parsable
		/// CFBundleShortVersionString all exist. Otherwise inspectorv stays null.
		/// </summary>
		bool Detect (out Version inspectorv)
		{
			inspectorv = null;

			if (!Directory.Exists (AppPath)) {
				Log.Info ($"{ProductName} app directory not found at '{AppPath}'");
				return false;
			}
			if (!File.Exists (PlistPath)) {
				Log.Info ($"{ProductName} app info not found at '{PlistPath}'. Cannot read version information");
				return false;
			}

			PDictionary dict = null;
			if (!Utilities.LoadPlist (PlistPath, out dict) || dict == null) {
				Log.Info ($"Unable to read {ProductName} information file '{PlistPath}'");
				return false;
			}

			PString verString;
			if (!dict.TryGetValue ("CFBundleShortVersionString", out verString) || verString == null || string.IsNullOrEmpty (verString.Value)) {
				Log.Info ($"{ProductName}: no bundle version found.");
				return false;
			}

			if (!Version.TryParse (verString.Value, out var version)) {
				Log.Info ($"Unable to parse {ProductName} version info from string '{verString.Value}'");
				return false;
			}

			inspectorv = version.CloneValidVersion ();

			return true;
		}
	}
}
