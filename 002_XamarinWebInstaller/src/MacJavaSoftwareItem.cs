/*
 * Decides whether a Java kit must be installed and installs it by one of two routes, chosen from
 * Info.IsAppleJava; a null Info counts as the Apple route. NeedsUpdate resets the installed state,
 * parses Info.Version and hands off to MacJavaNeedsUpdate or OracleJavaNeedsUpdate. Those probes
 * fill InstalledVersion and IsInstalled as they go, so call NeedsUpdate before reading those
 * fields. Version strings come from Info.plist files through GetJavaVMVersion. On the Oracle route
 * download URLs carry a static cookie list and Install defers to the base class; on the Apple
 * route downloads are skipped and Install only waits on the user.
 */
namespace Xamarin.Web.Installer {
	public class MacJavaSoftwareItem : Xamarin.Web.Installer.Installer.BaseSoftwareItem {
		/// <summary>
		/// One static list, attached both to URLs built by CreateDownloadItemUrl and to URLs
		/// already inside a work item being enqueued.
		/// </summary>
		static readonly System.Collections.Generic.List<WebNameValueItem> OracleCookies = new System.Collections.Generic.List<WebNameValueItem> {
			new WebNameValueItem { Name = "oraclelicense", Value = "a" }
		};

		/// <summary>
		/// Paths relative to a JDK home directory; all three must exist before
		/// IsUpToDateOracleJavaThere reads any version.
		/// </summary>
		static readonly string[] oracle_java_files = {
			System.IO.Path.Combine ("bin", "java"),
			System.IO.Path.Combine ("bin", "javac"),
			System.IO.Path.Combine ("bin", "jarsigner")
		};

		protected override string IconBaseName { get { return "java"; } }

		public override string ShortServerName { get { return IsAppleJava ? "Apple" : "Xamarin"; } }

		/// <summary>
		/// Because a null Info counts as Apple Java, ShortServerName and JDKName then report Apple,
		/// while this property stays false.
		/// </summary>
		public override bool SupportsDownloads { get { return Info != null && !Info.IsAppleJava; } }

		bool IsAppleJava { get { return Info == null || Info.IsAppleJava; } }

		string JDKName { get { return IsAppleJava ? "Apple" : "Oracle"; } }

		public override string VersionTag {
			get {
				string updateVersion = Info == null ? string.Empty : Info.UpdateVersion;
				// Example: UpdateVersion "45" gives "u45"; a null Info or an empty update gives an
				// empty tag.
				if (string.IsNullOrEmpty (updateVersion))
					return string.Empty;

				return "u" + updateVersion;
			}
		}

		public override bool NeedsUpdate ()
		{
			// Resetting first means an early return or a failed probe reports "not installed,
			// needs install" rather than results left over from an earlier call.
			NeedsInstall = true;
			IsInstalled = false;
			InstalledVersion = null;

			Log.Info ("Checking whether {0} JDK needs update/installation", JDKName);

			System.Version updateVersion = null;
			// An unparsable Info.Version forces installation without probing the disk.
			if (!System.Version.TryParse (Info?.Version, out updateVersion)) {
				Log.Error ("Failed to parse {0} JDK update version from '{1}'", JDKName, Info?.Version);
				NeedsInstall = true;
			} else {
				string systemJavaVMDir = System.IO.Path.Combine (
					System.IO.Path.DirectorySeparatorChar.ToString () + "System",
					"Library",
					"Frameworks",
					"JavaVM.framework",
					"Versions"
				);
				NeedsInstall = IsAppleJava ? MacJavaNeedsUpdate (updateVersion, systemJavaVMDir) : OracleJavaNeedsUpdate (updateVersion, systemJavaVMDir);
			}

			if (NeedsInstall)
				Log.Info ("{0} JDK {1} needs to be installed.", JDKName, Info?.Version);

			return NeedsInstall;
		}

		bool OracleJavaNeedsUpdate (System.Version updateVersion, string systemJavaVMDir)
		{
			string updateNumber = Xamarin.Installer.Common.Extensions.SafeTrim (Info.UpdateVersion as string);
			int update;
			if (!string.IsNullOrEmpty (updateNumber) && int.TryParse (updateNumber, out update)) {
				int major = updateVersion.Major <= 0 ? 0 : updateVersion.Major;
				int minor = updateVersion.Minor <= 0 ? 0 : updateVersion.Minor;
				int build = updateVersion.Build <= 0 ? 0 : updateVersion.Build;
				if (update < 0)
					update = 0;
				updateVersion = new System.Version (major, minor, build, update);
			}

			// The JDK that java_home reports is tried first; it needs exit code 0 and a non-empty
			// path that passes the up-to-date check, and only this path sets IsInstalled.
			string javaHome = System.IO.Path.Combine (systemJavaVMDir, "Current", "Commands", "java_home");
			if (Utilities.IsFileExecutable (javaHome, null, false)) {
				int exitCode;
				string homeDir = Xamarin.Installer.Common.Extensions.SafeTrim (Xamarin.Installer.Common.CommonUtilities.RunCommand (javaHome, out exitCode, new string [0]));
				if (exitCode == 0 && !string.IsNullOrEmpty (homeDir) && IsUpToDateOracleJavaThere (homeDir, updateVersion)) {
					IsInstalled = true;
					return false;
				}
			}

			string jvmDir = System.IO.Path.Combine (System.IO.Path.DirectorySeparatorChar.ToString (), "Library", "Java", "JavaVirtualMachines");
			if (!System.IO.Directory.Exists (jvmDir)) {
				Log.Info ("Java system location does not exist at {0}. Will install {1} JDK blindly", jvmDir, JDKName);
				return true;
			}

			// Otherwise each *.jdk bundle is scanned, bundles without Contents/Info.plist are
			// skipped, and the first up-to-date home ends the search.
			foreach (string jdkDir in System.IO.Directory.EnumerateDirectories (jvmDir, "*.jdk")) {
				string infoPlist = System.IO.Path.Combine (jdkDir, "Contents", "Info.plist");
				if (!Utilities.FileExists (infoPlist, true))
					continue;

				string homeDir = System.IO.Path.Combine (jdkDir, "Contents", "Home");
				if (IsUpToDateOracleJavaThere (homeDir, updateVersion)) {
					Log.Info ("Found {0} JDK at {1}.", JDKName, homeDir);
					return false;
				}
			}

			return true;
		}

		bool IsUpToDateOracleJavaThere (string dir, System.Version updateVersion)
		{
			if (string.IsNullOrEmpty (dir))
				return false;

			foreach (string file in oracle_java_files) {
				if (string.IsNullOrEmpty (file))
					continue;

				string path = System.IO.Path.Combine (dir, file);
				if (!Utilities.FileExists (path, true))
					return false;
			}

			// Info.plist is looked for in the home, then in its parent, which for a bundle's
			// Contents/Home is Contents.
			string infoPlist = System.IO.Path.Combine (dir, "Info.plist");
			if (!Utilities.FileExists (infoPlist, true)) {
				infoPlist = System.IO.Path.Combine (dir, "..", "Info.plist");
				if (!Utilities.FileExists (infoPlist, true)) {
					Log.Warning ("{0} JDK Info.plist not found, will reinstall JDK blindly", JDKName);
					return false;
				}
			}

			string versionString = GetJavaVMVersion (infoPlist, true);
			System.Version version;
			if (!System.Version.TryParse (versionString, out version)) {
				Log.Info ("Failed to parse {0} JDK version from {1}. Will reinstall Java blindly.", JDKName, versionString);
				return false;
			}

			// InstalledVersion is set for any parsable version, even a too-old one, so after a
			// scan it holds the last version read.
			InstalledVersion = version;
			InstalledVersionTag = MiscExtensions.RenderForUser (version);
			return version >= updateVersion;
		}

		bool MacJavaNeedsUpdate (System.Version updateVersion, string systemJavaVMDir)
		{
			// Every missing link in the chain (VM directory, its subfolders, the framework
			// Versions folder, the CurrentJDK symbolic link, its target) means installation is
			// needed.
			string dir = System.IO.Path.Combine (System.IO.Path.DirectorySeparatorChar.ToString () + "System", "Library", "Java", "JavaVirtualMachines");
			if (!System.IO.Directory.Exists (dir)) {
				Log.Info ("System Java VM directory not found.");
				return true;
			}

			string[] vms = System.IO.Directory.GetDirectories (dir);
			if (vms == null || vms.Length == 0) {
				Log.Info ("System Java VM directory is empty.");
				return true;
			}

			if (!System.IO.Directory.Exists (systemJavaVMDir)) {
				Log.Info ("System Java framework directory does not exist.");
				return true;
			}

			dir = systemJavaVMDir;
			string currentJDK = System.IO.Path.Combine (dir, "CurrentJDK");
			Mono.Unix.Native.Stat stat;
			// lstat rather than stat, so the link itself is examined and not what it points to.
			if (Mono.Unix.Native.Syscall.lstat (currentJDK, out stat) != 0) {
				Log.Info ("Failed to stat current {0} JDK location.", JDKName);
				return true;
			}

			if (!MiscExtensions.IsSymlink (stat)) {
				Log.Info ("Current JDK location symbolic link not found.");
				return true;
			}

			var target = new System.Text.StringBuilder (2048);
			if (Mono.Unix.Native.Syscall.readlink (currentJDK, target) == -1) {
				Log.Info ("Unable to read current JDK location symbolic link.");
				return true;
			}

			dir = target.ToString ();
			if (!System.IO.Directory.Exists (dir)) {
				Log.Info ("Current JDK location does not exist.");
				return true;
			}

			// The version is read through the link path using JVMPlatformVersion, without update
			// information.
			dir = System.IO.Path.Combine (currentJDK, "Info.plist");
			string versionString = GetJavaVMVersion (dir, false);
			if (!string.IsNullOrEmpty (versionString)) {
				System.Version version;
				if (System.Version.TryParse (versionString, out version))
					InstalledVersion = version;
				else
					Log.Warning ("Failed to parse installed {0} JDK version", JDKName);
			}

			// Example: the assumed 1.6 against a 1.6 target needs no update; against 1.7 it does.
			if (InstalledVersion == null) {
				Log.Info ("Unable to detect current {0} JDK version, assuming 1.6", JDKName);
				InstalledVersion = new System.Version (1, 6);
			}

			IsInstalled = true;
			return InstalledVersion < updateVersion;
		}

		/// <summary>
		/// Returns null when the file is missing, the JavaVM dictionary or key is absent, or
		/// loading fails. getUpdateInfo selects JVMVersion instead of JVMPlatformVersion and turns
		/// underscores into dots so the result parses as System.Version.
		/// </summary>
		string GetJavaVMVersion (string infoPlistPath, bool getUpdateInfo = false)
		{
			if (!Utilities.FileExists (infoPlistPath, true)) {
				Log.Warning ("Current {0} JDK version information not available.", JDKName);
				return null;
			}

			string version = null;
			Xamarin.MacDev.PDictionary plist = null;
			Xamarin.MacDev.PDictionary javaVM = null;
			if (Utilities.LoadPlist (infoPlistPath, out plist) && plist.TryGetValue<Xamarin.MacDev.PDictionary> ("JavaVM", out javaVM) && javaVM != null) {
				Xamarin.MacDev.PString value;
				string key = getUpdateInfo ? "JVMVersion" : "JVMPlatformVersion";
				if (javaVM.TryGetValue<Xamarin.MacDev.PString> (key, out value))
					version = value == null ? null : Xamarin.Installer.Common.Extensions.SafeTrim (value.Value);
			}

			if (!string.IsNullOrEmpty (version) && getUpdateInfo)
				version = version.Replace ('_', '.');

			return version;
		}

		/// <summary>
		/// Does not install anything itself: when javac fails it shows a modal notice on the main
		/// thread while the OS installs Java, and it returns true in every case.
		/// </summary>
		bool InstallAppleJava ()
		{
			if (!IsJavacValid ()) {
				Log.Info ("No Java or stub JVM installed, waiting for the OS to complete installation.");
				using (ThreadWrapper.Get ()) {
					Foundation.NSRunLoop.Main.InvokeOnMainThread (() => {
						var alert = new AppKit.NSAlert {
							AlertStyle = AppKit.NSAlertStyle.Informational,
							MessageText = "Java SDK is being installed.",
							InformativeText = "The operating system is installing the Java SDK. Please follow the instructions and close this window only after the installation is done."
						};
						alert.RunModal ();
					});
				}
			}
			return true;
		}

		bool IsJavacValid ()
		{
			int retval;
			// Only the exit code of "javac -version" counts; output is ignored.
			Xamarin.Installer.Common.CommonUtilities.RunCommand ("/usr/bin/javac", out retval, new [] { "-version" });
			return retval == 0;
		}

		public override void EnqueueDownloads ()
		{
			// Apple Java comes from the OS, so nothing is queued.
			if (IsAppleJava)
				return;

			base.EnqueueDownloads ();
		}

		protected override void EnqueueDownloadItem (DownloadServiceWorkItem item)
		{
			// Null URLs are skipped; each other URL gets the shared cookie list before the base
			// class queues the item.
			foreach (var url in item.Urls)
				if (url != null)
					url.Cookies = OracleCookies;

			base.EnqueueDownloadItem (item);
		}

		protected override DownloadItemUrl CreateDownloadItemUrl (string url)
		{
			// URLs made through this path get the same cookies as enqueued ones.
			var l = base.CreateDownloadItemUrl (url);

			l.Cookies = OracleCookies;
			return l;
		}

		public override bool Install (uint tryNumber)
		{
			// Apple Java bypasses the base install and its try count entirely.
			if (IsAppleJava)
				return InstallAppleJava ();

			return base.Install(tryNumber);
		}
	}
}
