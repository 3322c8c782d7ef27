/*
 * Decides whether the iOS toolkit must be installed by trying two install roots in order. The
 * first root whose package versions can be read decides the result. That root counts as current
 * only if a runtime binary and an mtouch binary under its bin path are executable and its version
 * meets the requirement. In offline mode, a token file in /tmp is kept for the duration of the
 * base install.
 */
using System;
using System.IO;
using Mono.Unix.Native;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

namespace Xamarin.Web.Installer {
	public class MonoTouchSoftwareItem : BaseSoftwareItem {
		/// <summary>
		/// Finding any one of these as an executable is enough to accept the runtime.
		/// </summary>
		static readonly string [] mt_mono_binaries = {
			"arm-darwin-mono-boehm",
			"arm-darwin-mono-sgen",
			"arm64-darwin-mono-sgen",
			"mono",
		};

		static readonly string [] mt_mtouch_binaries = {
			"mtouch-32",
			"mtouch-64",
			"mtouch",
		};

		sealed class MonoTouchRoot {
			public string Root;
			public string BinPath;
		}

		/// <summary>
		/// Earlier roots take priority, because the search stops at the first root whose package
		/// versions are found.
		/// </summary>
		static readonly MonoTouchRoot [] mt_roots = new [] {
			new MonoTouchRoot {
				Root = "/Library/Frameworks/Xamarin.iOS.framework/Versions/Current",
				BinPath = "bin",
			},
			new MonoTouchRoot {
				Root = "/Developer/MonoTouch",
				BinPath = Path.Combine ("usr", "bin"),
			},
		};

		protected override string IconBaseName { get { return "icon-row-ios"; } }

		public override string ShortServerName { get { return "Xamarin"; } }

		/// <summary>
		/// If no root is detected, the item stays not installed. A detected root with missing
		/// binaries reports installed but still needing install, with InstalledVersion left null.
		/// </summary>
		public override bool NeedsUpdate ()
		{
			Log.Info ("Checking whether Xamarin.iOS needs update/installation");

			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;

			bool detected;
			bool updateNeeded;
			foreach (var root in mt_roots) {
				updateNeeded = NeedsUpdate (root.Root, root.BinPath, out detected);
				if (detected) {
					IsInstalled = true;
					NeedsInstall = updateNeeded;
					break;
				}
			}

			if (NeedsInstall) {
				Log.Info ("Xamarin.iOS {0} needs to be installed.", Info.Version);
			}

			return NeedsInstall;
		}

		/// <summary>
		/// detected becomes true as soon as the versions are read, before the binaries or the
		/// version are checked, so a broken install still ends the root search.
		/// </summary>
		bool NeedsUpdate (string basePath, string binPath, out bool detected) {
			Version updateVersion;
			Version installedVersion;

			detected = false;

			// extract the Xamarin.iOS version we need
			if (!Utilities.GetMacPackageVersions ("Xamarin.iOS", Info.Version, basePath, out updateVersion, out installedVersion))
				return true;

			detected = true;

			// check to see if mono is really there
			if (!VerifyMonoTouchIsReallyThere (basePath, binPath))
				return true;

			InstalledVersion = installedVersion;

			// check to see if the version is correct
			if (installedVersion >= updateVersion)
				return false;

			return true;
		}

		/// <summary>
		/// Both an executable runtime and an executable mtouch tool must exist, for example
		/// /Developer/MonoTouch/usr/bin/mono plus an mtouch binary beside it.
		/// </summary>
		bool VerifyMonoTouchIsReallyThere (string basePath, string binPath)
		{
			string bin;
			bool found = false;

			foreach (var file in mt_mono_binaries) {
				bin = Path.Combine (basePath, binPath, file);
				if (Utilities.IsFileExecutable (bin, "Mono", false)) {
					Log.Info ("Found Mono runtime {0}", bin);
					found = true;
					break;
				}
			}

			if (!found) {
				Log.Info ("Mono runtime not found for Xamarin.iOS in {0}", basePath);
				return false;
			}

			found = false;
			foreach (var file in mt_mtouch_binaries) {
				bin = Path.Combine (basePath, binPath, file);
				if (Utilities.IsFileExecutable (bin, "Xamarin.iOS Utility", false)) {
					found = true;
					break;
				}
			}

			if (!found) {
				Log.Info ("Xamarin.iOS Utility not found for Xamarin.iOS in {0}", basePath);
				return false;
			}

			return true;
		}

		public override bool Install (uint tryNumber)
		{
			// Set only when this call creates the token, so a token that already existed is not
			// deleted afterwards.
			var createheadlesstoken = false;

			// Try to write the headless mode token in /tmp when we're in headless mode. 
			// This is needed because the InstallationState.Instance.OfflineMode value will be reset in the Install method below
			// once the offline installer is finished, and yet we need to be able to determine whether we're in headless
			// mode or not in the operations below (where headless mode changes some behavior).
			if (InstallationState.Instance.OfflineMode && !Utilities.FileExists ("/tmp/MONOTOUCH_HEADLESS_INSTALL", true)) {
				try {
					using (var writer = File.CreateText ("/tmp/MONOTOUCH_HEADLESS_INSTALL")) {
						writer.WriteLine ("Xamarin Unified Installer");
						createheadlesstoken = true;
					}
				} catch {
				}
			}

			// The finally block removes the token whether the base install returns or throws.
			// Errors creating or deleting the token are ignored, so they never stop the install.
			try {
				return base.Install (tryNumber);
			} finally {
				// If we created the headless mode token, remove it now.
				if (createheadlesstoken && Utilities.FileExists ("/tmp/MONOTOUCH_HEADLESS_INSTALL", true)) {
					try {
						File.Delete ("/tmp/MONOTOUCH_HEADLESS_INSTALL");
					} catch {
					}
				}
			}
		}
	}
}
