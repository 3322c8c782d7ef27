/*
 * Decides whether the HAXM kernel extension must be installed, and installs it from a downloaded
 * archive. NeedsUpdate reads the installed version from the extension's Info.plist and skips HAXM
 * on systems new enough for the native hypervisor. It also checks the CPU through sysctl, caches
 * the host RAM size and compares versions. CustomArchiveInstallation unzips into a fresh temp
 * directory and hands it to InstallHAXM, which runs the bundled script with privileges, first as a
 * suitability check and then as the install. NeedsUpdate must run first, or the RAM size used for
 * sizing stays 0 and the default is used.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

using MonoDevelop.MacInterop;
using Xamarin.MacDev;
using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer.Installer {
	public class HAXMSoftwareItem : BaseSoftwareItem
	{
		/// <summary>
		/// Two GiB in bytes (2048 MB), used as HAXM's RAM size unless half the host RAM is larger.
		/// </summary>
		const ulong DefaultRAMSize = 2147483648;

		/// <summary>
		/// On systems at or above this version, NeedsUpdate returns false and HAXM is never
		/// installed.
		/// </summary>
		public static Version MinOSXVersion = new Version (10, 13);
		static string MinOSXVersionCode = "High Sierra";

		/// <summary>
		/// Host RAM in bytes, set by NeedsUpdate. It stays 0 if sysctl failed or NeedsUpdate
		/// returned before reaching that step.
		/// </summary>
		ulong host_ram_size;
		const string HAXMInstallScriptName = "silent_install.sh";
		const string HAXMBundleId = "com.intel.kext.intelhaxm";

		public static string MinOSXVersionString {
			get {
				return MinOSXVersion.ToString (2) + $" ({MinOSXVersionCode})";
			}
		}

		public override string ShortServerName {
			get { return "Xamarin"; }
		}

		protected override string IconBaseName {
			get { return "haxm"; }
		}

		public override bool NeedsUpdate ()
		{
			NeedsInstall = false;
			IsInstalled = false;

			Log.Info ("Checking whether HAXM needs to be installed/updated");

			Version installed_version;
			IsInstalled = Detect (out installed_version);
			if (IsInstalled && installed_version != null) {
				Log.Info ("Detected HAXM v{0}", installed_version);
				InstalledVersion = installed_version;
			}

			// IsInstalled and InstalledVersion are already set, so they stay reported even when
			// this returns false.
			if (UseNativeHypervisor ())
				return false;

			bool validCPU, vtSupported, nxSupported;
			// A failure early inside the check leaves the later flags false, so an unreadable
			// vendor logs all three errors.
			if (!Supports_VTX_NX (out validCPU, out vtSupported, out nxSupported)) {
				if (!validCPU)
					Log.Error ("HAXM requires Intel CPU. You will not be able to use hardware acceleration for Android Emulator");
				if (!vtSupported)
					Log.Error ("VT-X (virtualization) CPU feature required by HAXM is disabled or unavailable.");
				if (!nxSupported)
					Log.Error ("NX (DEP or data execution prevention) CPU feature required by HAXM is disabled.");

				Log.Info ("It might be necessary to turn the VT-X (virtualization) and NX (data execution prevention) features on in your machine's BIOS");
				Log.Info ($"Please refer to the HAXM documentation for more information: {Constants.FWLink.HAXM}");
				return false;
			}

			// We cache the host ram size here and use the value later as getting the value may
			//  fail (will return 0UL)
			host_ram_size = GetRAMSize ();

			Version avail_version;
			if (!Version.TryParse (Info.Version, out avail_version)) {
				Log.Error ("Failed to parse HAXM update version from {0}, will use version 0.0.0.0 instead", (object) Info.Version);
				avail_version = new Version (0, 0, 0, 0);
			}

			// Example: installed 7.5.1 against an available 7.6.5 gives true, while equal versions
			// give false.
			return NeedsInstall = installed_version == null || (installed_version != null && installed_version < avail_version);
		}

		protected override bool CustomArchiveInstallation (string file, bool needsAdminRights)
		{
			var rand = new Random ();

			string dir;
			// Loops until a random hex-named directory under the temp path does not yet exist.
			do {
				dir = Path.Combine (Path.GetTempPath (), $"x-haxm-{rand.Next ():x}");
			} while (Directory.Exists (dir));

			Directory.CreateDirectory (dir);
			try {
				var dest = Utilities.Unzip (dir, file, null);
				InstallHAXM (dest);
			} finally {
				// Runs even when InstallHAXM throws, so the unzipped files are removed either way.
				// The exception still propagates, so true is returned only on success.
				CommonUtilities.DeleteDirectoryRecursively (dir);
			}

			return true;
		}

		public bool UseNativeHypervisor ()
		{
			return Utilities.OSInformation.Version >= MinOSXVersion;
		}

		void InstallHAXM (string filesdir)
		{
			string hax_install_script = Path.Combine (filesdir, HAXMInstallScriptName);
			if (!File.Exists (hax_install_script)) {
				Log.Error ("HAXM silent install script '{0}' doesn't exist. Please install HAXM manually: {1}", hax_install_script, Constants.FWLink.HAXM);
				throw new InvalidOperationException ("HAXM installation script not found.");
			}

			if (!IsInstallScriptValid (hax_install_script)) {
				Log.Error ($"HAXM silent install script is invalid. Please install HAXM manually: {Constants.FWLink.HAXM}");
				throw new InvalidOperationException ("HAXM silent installation script is invalid");
			}

			// Example: a 16 GiB host gives 8 GiB, that is 8192 MB, above 2048, so -m 8192 is
			// passed. A 4 GiB host gives exactly 2048 MB and an unknown size (0) gives 2048, and
			// both keep HAXM's default.
			UInt64 ramsize = (host_ram_size > 0 && host_ram_size > DefaultRAMSize) ? host_ram_size / 2 : DefaultRAMSize;
			ramsize /= 1024;
			ramsize /= 1024;

			bool adjust_ramsize = ramsize > 2048;

			int exitCode;
			string output;
			// The -c run only checks suitability, and a nonzero exit stops here before anything is
			// installed.
			output = RunInstallScript (filesdir, hax_install_script, out exitCode, "-c");
			if (exitCode != 0) {
				Log.Error ($"HAXM system suitability check failed with error code {exitCode}. Please install HAXM manually: {Constants.FWLink.HAXM}");
				if (!string.IsNullOrEmpty (output)) {
					Log.Error ("HAXM silent install script output follows");
					Log.Error (output);
				}
				throw new InvalidOperationException ("HAXM system check failed");
			}

			if (!string.IsNullOrEmpty (output)) {
				Log.Debug ("HAXM check output: ");
				Log.Debug (output);
			}

			// IAR creates the overall logfile/path - but the installer script creates a different file we're interested in
			var haxmInstallLogFile = Path.Combine (Path.GetDirectoryName (Utilities.LogFilePath), Path.GetFileNameWithoutExtension (Utilities.LogFilePath) + "-haxm.txt");

			Log.Info ("Invoking HAXM silent installation script");
			if (adjust_ramsize) {
				Log.Info ("Configuring HAXM to use {0}MB of RAM when running (HAXM default is {1}MB)", ramsize, DefaultRAMSize / 1024 / 1024);
			} else {
				Log.Info ("Using default HAXM RAM size ({0}MB)", DefaultRAMSize / 1024 / 1024);
			}
			Log.Info ("HAXM installation log file (created by HAXM installer, it may NOT exist): {0}", haxmInstallLogFile);

			var args = new List<string> ();
			if (adjust_ramsize) {
				args.Add ("-m");
				args.Add (ramsize.ToString ());
			}

			args.Add ("-log");
			args.Add (haxmInstallLogFile);

			// This second privileged run performs the install, with -m passed only when the size
			// exceeds 2048 MB.
			output = RunInstallScript (filesdir, hax_install_script, out exitCode, args.ToArray ());

			if (!string.IsNullOrEmpty (output)) {
				Log.Debug ("HAXM install output: ");
				Log.Debug (output);
			}

			if (exitCode != 0) {
				Log.Error ($"HAXM silent installer failed with exit code {exitCode}. Please install HAXM manually: {Constants.FWLink.HAXM}");
				if (File.Exists (haxmInstallLogFile)) {
					Log.Error ("HAXM installation log follows");
					Log.FileContents (LogErrorLevel.Error, haxmInstallLogFile, null);
				}

				throw new InvalidOperationException ("HAXM system check failed");
			}

			LogInstallationInfo ();
		}

		/// <summary>
		/// Logs the kextfind path and the kextstat status of the extension for diagnosis. A failed
		/// lookup is only logged, never thrown.
		/// </summary>
		void LogInstallationInfo ()
		{
			// log details about the detected HAXM version and status
			var dir = GetExtensionDir ();
			Log.Debug ("HAXM extension dir: {0}", string.IsNullOrEmpty (dir) ? "not found" : dir);

			int exitCode;
			var statusInfo = CommonUtilities.RunCommand ("/usr/sbin/kextstat", out exitCode, "-b", HAXMBundleId)?.SafeTrim ();
			if (!string.IsNullOrEmpty (statusInfo)) {
				Log.Debug ("HAXM extension status:");
				Log.Debug (statusInfo);
			}
		}

		/// <summary>
		/// Tries to make the script executable if needed, then reports whether it is executable
		/// afterwards.
		/// </summary>
		bool IsInstallScriptValid (string scriptPath)
		{
			if (!Utilities.IsFileExecutable (scriptPath))
				Utilities.MakeFileExecutable (scriptPath);
			return Utilities.IsFileExecutable (scriptPath);
		}

		/// <summary>
		/// Returns true only with a parsable CFBundleShortVersionString from the extension's
		/// Info.plist. On any earlier failure, installedVersion stays null.
		/// </summary>
		bool Detect (out Version installedVersion)
		{
			var extDir = GetExtensionDir ();

			installedVersion = null;

			var plist = string.IsNullOrEmpty (extDir) ? null : Path.Combine (extDir, "Contents", "Info.plist");
			if (string.IsNullOrEmpty (plist) || !File.Exists (plist)) {
				Log.Info ("HAXM info sheet doesn't exist at {0}", plist);
				return false;
			}

			PDictionary dict;
			if (!Utilities.LoadPlist (plist, out dict))
				return false;

			PString verkey;
			if (!dict.TryGetValue ("CFBundleShortVersionString", out verkey)) {
				Log.Info ("Unable to determine HAXM version from {0}, no version key", plist);
				return false;
			}

			var verString = verkey.Value?.SafeTrim ();
			if (string.IsNullOrEmpty (verString)) {
				Log.Info ("Unable to determine HAXM version from {0}, version key has empty value", plist);
				return false;
			}

			// we only accept a version if it's parsable
			if (!Version.TryParse (verString, out installedVersion)) {
				Log.Info ($"Unable to determine HAXM version from {plist}, version string \"{verString}\" cannot be parsed as a valid version");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Asks kextfind for the extension's path by bundle id. It returns null on a nonzero exit
		/// and the trimmed output otherwise.
		/// </summary>
		string GetExtensionDir ()
		{
			var haxmDir = Xamarin.Installer.Common.CommonUtilities.RunCommand ("/", "/usr/sbin/kextfind", out int exitCode, redirectErrorOutput: false, configure: psi => { psi.RedirectStandardError = false; psi.StandardErrorEncoding = null; }, "-b", HAXMBundleId);
			return (exitCode == 0) ? haxmDir?.SafeTrim () : null;
		}

		/// <summary>
		/// Returns bytes from sysctl hw.memsize, or 0 when the call fails or its output is not an
		/// unsigned integer.
		/// </summary>
		ulong GetRAMSize ()
		{
			string mem_s;
			ulong memsize = 0;

			if (!Utilities.RunSysctl ("hw.memsize", out mem_s) || !UInt64.TryParse (mem_s, out memsize)) {
				Log.Warning ("Failed to determine RAM size");
				return 0;
			}

			return memsize;
		}

		bool Supports_VTX_NX (out bool validCPU, out bool vtSupported, out bool nxSupported)
		{
			Log.Debug ("Detecting CPU and its capabilities");

			validCPU = false;
			vtSupported = false;
			nxSupported = false;

			string vendor;
			if (!Utilities.RunSysctl ("machdep.cpu.vendor", out vendor)) {
				Log.Info ("Unable to determine CPU vendor");
				return false;
			}

			// intel check first
			validCPU = string.Compare (vendor, "GenuineIntel", StringComparison.OrdinalIgnoreCase) == 0;
			Log.Debug ("CPU Manufacturer: {0}", vendor);

			string brand;
			if (Utilities.RunSysctl ("machdep.cpu.brand_string", out brand, true))
				Log.Debug ("CPU Name: {0}", brand);

			string feature_set;
			if (!Utilities.RunSysctl ("machdep.cpu.features", out feature_set)) {
				Log.Info ("Unable to determine whether CPU supports the VT-X feature");
				return false;
			}

			// Feature lists are space-separated. VMX in this list marks VT-X, and XD in the
			// extended list marks NX.
			vtSupported = feature_set.Split (new [] { ' ' }).Contains ("VMX", StringComparer.OrdinalIgnoreCase);

			if (!Utilities.RunSysctl ("machdep.cpu.extfeatures", out feature_set)) {
				Log.Info ("Unable to determine whether CPU supports the NX feature");
				return false;
			}

			nxSupported = feature_set.Split (new [] { ' ' }).Contains ("XD", StringComparer.OrdinalIgnoreCase);

			// True only when the CPU is Intel and both features are present.
			return validCPU & vtSupported & nxSupported;
		}

		/// <summary>
		/// Kept across calls and passed by ref, so whatever RunWithPrivileges stores here is
		/// available to the next script run.
		/// </summary>
		AuthorizationServices auth;

		string RunInstallScript (string workDir, string scriptPath, out int exitCode, params string [] args)
		{
			// The working directory is process-wide, so it is restored in finally even when the
			// run throws.
			var cwd = Directory.GetCurrentDirectory ();
			try {
				Directory.SetCurrentDirectory (workDir);
				return Utilities.RunWithPrivileges<string> (null, null, true, ref auth, out exitCode, scriptPath, args);
			} finally {
				Directory.SetCurrentDirectory (cwd);
			}
		}
	}
}
