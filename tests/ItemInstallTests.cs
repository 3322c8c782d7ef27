// Tests of installing the selected products: each kind of software item that InstallationState makes from
// the manifest is downloaded from an offline store (built by stubs/server/start --build-only into a
// temporary folder), installed through the item's own Install, and then detected by a fresh item made
// from the same manifest entry, as a second run of the installer would.
//
// The items install into fixed macOS folders (/Library, /Applications, /Developer, /usr/local/share/dotnet):
// the code builds those paths itself, so they must exist and be writable for the user running the tests
// (see the README). Per-user folders (HOME, the Android SDK, the JDK, the emulators) and the package
// receipts go to a temporary folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

using Xamarin.Installer.Common;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer.Reporting;
using Xunit;

public class ItemInstallTests : IDisposable
{
	static readonly object setupLock = new object ();
	static string root, store, home, receipts;
	static bool started;

	readonly string oldHomeVariable;
	readonly string oldHomeDirectory;

	public ItemInstallTests ()
	{
		lock (setupLock) {
			if (root == null) {
				// One folder per user, emptied at the start: a run that ends before the exit handler
				// leaves only that. (Two runs at once would clash in the macOS folders anyway.)
				string r = Path.Combine (Path.GetTempPath (), "item-tests-" + Mono.Unix.Native.Syscall.getuid ());
				if (Directory.Exists (r))
					Directory.Delete (r, true);
				string s = Path.Combine (r, "store");
				BuildStore (s);
				Directory.CreateDirectory (Path.Combine (r, "home"));
				Directory.CreateDirectory (Path.Combine (r, "receipts"));
				// Other test classes may still use folders made here (the download cache): removed at exit.
				AppDomain.CurrentDomain.ProcessExit += (o, e) => { try { Directory.Delete (r, true); } catch { } };
				(root, store, home, receipts) = (r, s, Path.Combine (r, "home"), Path.Combine (r, "receipts"));
			}
		}

		// The Cocoa stand-in's native library set-up (gettext from the C library) runs when it loads.
		System.Runtime.CompilerServices.RuntimeHelpers.RunModuleConstructor (typeof (Foundation.NSObject).Module.ModuleHandle);
		oldHomeVariable = Environment.GetEnvironmentVariable ("HOME");
		Environment.SetEnvironmentVariable ("HOME", home);
		// Unset, HomeDirectory follows HOME: it is then left unset again afterwards.
		oldHomeDirectory = Utilities.HomeDirectory == home ? null : Utilities.HomeDirectory;
		Environment.SetEnvironmentVariable ("MACOS_RECEIPTS_DIR", receipts);
		Utilities.HomeDirectory = home;
		Utilities.Init ();
		Utilities.UseTestXamarinAndroidSDKManifest = true;
		Utilities.TestXamarinAndroidSDKManifestURL = new Uri (Path.Combine (store, "android-repository.xml")).AbsoluteUri;

		var state = InstallationState.Instance;
		lock (setupLock) {
			if (!started) {
				// The start-up of the program: log files, then the manifest read and the detection, which
				// also creates the download service the items queue their work for.
				Utilities.CreateAndRegisterLoggers ();
				Utilities.ForcedManifestUrl = ManifestUrl;
				TasksManager.Instance.Start ();
				try {
					TasksManager.Instance.InitialTask.Wait (TimeSpan.FromSeconds (120));
				} catch (AggregateException) {
					// Whatever other tests left in the state; the manifest is set below.
				}
				Utilities.ForcedManifestUrl = null;
				started = true;
			}
		}
		state.SetInstallationPath (File.ReadAllText (Path.Combine (store, "InstallationManifest.xml")), force: true);
		state.Failure = false;
		state.Status = InstallationStatus.InProgress;
	}

	public void Dispose ()
	{
		Environment.SetEnvironmentVariable ("HOME", oldHomeVariable);
		Environment.SetEnvironmentVariable ("MACOS_RECEIPTS_DIR", null);
		Utilities.HomeDirectory = oldHomeDirectory;
		Utilities.UseTestXamarinAndroidSDKManifest = false;
		Utilities.TestXamarinAndroidSDKManifestURL = null;
		InstallationState.Instance.Failure = false;
		InstallationState.Instance.Status = InstallationStatus.InProgress;
	}

	static string ManifestUrl => new Uri (Path.Combine (store, "InstallationManifest.xml")).AbsoluteUri;

	const string DotnetRoot = "/usr/local/share/dotnet";

	// What each package of the store puts into the macOS folders, removed before and after its test.
	public static IEnumerable<object []> PackageItems => new [] {
		new object [] { "MONO", typeof (MonoSoftwareItem), "6.12.0.122", new [] { "/Library/Frameworks/Mono.framework" } },
		new object [] { "XIOS", typeof (MonoTouchSoftwareItem), "14.20.0.24", new [] { "/Library/Frameworks/Xamarin.iOS.framework" } },
		new object [] { "XAMMAC", typeof (XamarinMacSoftwareItem), "7.14.0.24", new [] { "/Library/Frameworks/Xamarin.Mac.framework" } },
		new object [] { "XAndroid", typeof (MonoAndroidSdkSoftwareItem), "11.3.0.4", new [] { "/Developer/MonoAndroid", "/Library/Frameworks/Xamarin.Android.framework", "/Library/Frameworks/Mono.framework/External/xbuild/Xamarin/Android" } },
		new object [] { "XProfiler", typeof (ProfilerSoftwareItem), "1.6.12.29", new [] { "/Applications/Xamarin Profiler.app" } },
		new object [] { "XWorkbooks", typeof (WorkbooksSoftwareItem), "1.5.0", new [] { "/Applications/Xamarin Workbooks.app" } },
		new object [] { "XInspector", typeof (InspectorSoftwareItem), "1.5.0", new [] { "/Applications/Xamarin Workbooks.app", "/Library/Xamarin/Inspector" } },
		new object [] { "VisualStudioMac", typeof (VisualStudioMacSoftwareItem), "8.10.1.2", new [] { "/Applications/Visual Studio.app" } },
		new object [] { "DotNetCore20", typeof (DotnetCore20), "3.1.16", new [] { DotnetRoot + "/shared/Microsoft.NETCore.App/3.1.16", DotnetRoot + "/sdk/3.1.410", DotnetRoot + "/dotnet" } },
	};

	// Packages (.pkg through the installer, .dmg holding a .pkg or an .app) that land in the macOS folders:
	// not detected before, installed from the store, then detected with the served version.
	[Theory]
	[MemberData (nameof (PackageItems))]
	public void PackageItem_IsInstalledFromTheStoreAndDetected (string genericName, Type kind, string version, string [] installedPaths)
	{
		RequireMacFolders (installedPaths);
		foreach (string file in installedPaths.Where (File.Exists))
			Assert.True (File.ReadAllText (file).StartsWith ("#!"), $"'{file}' is not a stand-in: the test would replace it");
		Remove (installedPaths);
		try {
			ISoftwareItem item = Item (genericName);
			Assert.IsType (kind, item);
			Assert.True (item.NeedsUpdate (), $"{genericName} is detected before it is installed");
			Assert.False (item.IsInstalled);

			DownloadAndInstall (item);

			ISoftwareItem again = Fresh (item);
			Assert.False (again.NeedsUpdate (), $"{genericName} still needs installing after its install; see {Utilities.LogFilePath}");
			Assert.True (again.IsInstalled);
			Assert.Equal (Version.Parse (version), again.InstalledVersion);
		} finally {
			Remove (installedPaths);
		}
	}

	// The first-run content item reads the content's updateinfo from Utilities.FirstRunContentLocation.
	[Fact]
	public void FirstRunContent_IsInstalledAndDetectedByItsItem ()
	{
		string folder = Utilities.FirstRunContentLocation;
		RequireMacFolders (folder);
		Remove (folder);
		try {
			ISoftwareItem item = Item ("FirstRunContent");
			Assert.IsType<FirstRunContentSoftwareItem> (item);
			Assert.True (item.NeedsUpdate ());

			DownloadAndInstall (item);

			Assert.False (Fresh (item).NeedsUpdate ());
		} finally {
			Remove (folder);
		}
	}

	// The JDK zip is unpacked under the home folder, made the IDE's Java SDK and put into a shell fragment.
	[Fact]
	public void OpenJdk_IsUnpackedIntoTheHomeFolderAndDetected ()
	{
		ISoftwareItem item = Item ("OpenJDK");
		Assert.IsType<MicrosoftOpenJDK> (item);
		string javaHome = null;
		try {
			Assert.True (item.NeedsUpdate ());

			DownloadAndInstall (item);

			javaHome = PreferredPath ("java-sdk");
			Assert.True (File.Exists (Path.Combine (javaHome, "bin", "javac")), javaHome);
			// The item fixes its home folder once per process: the one holding ~/Library/Developer/Xamarin/jdk/<jdk>.
			string itemHome = Path.GetFullPath (Path.Combine (javaHome, "..", "..", "..", "..", ".."));
			string fragment = Path.Combine (itemHome, ".ms_openjdk_config");
			Assert.Contains ($"export JAVA_HOME=\"{javaHome}\"", File.ReadAllText (fragment));
			// A shell that sources the fragment finds the kit's tools first on its PATH.
			using (var sh = Process.Start (new ProcessStartInfo ("sh", new [] { "-c", ". \"$0\" && command -v javac", fragment }) { RedirectStandardOutput = true }))
				Assert.Equal (Path.Combine (javaHome, "bin", "javac"), sh.StandardOutput.ReadToEnd ().Trim ());
			ISoftwareItem again = Fresh (item);
			Assert.False (again.NeedsUpdate ());
			Assert.Equal (new Version (11, 0, 10, 9), again.InstalledVersion);
		} finally {
			if (javaHome != null)
				Directory.Delete (javaHome, true);
		}
	}

	// The Android SDK item reads the store's repository, downloads the missing packages, unpacks them into
	// ~/Library/Android/sdk, points the IDE at that SDK and creates the manifest's emulator, with an SD card
	// only when the manifest gives its size.
	[Theory]
	[InlineData (true)]
	[InlineData (false)]
	public void AndroidSdk_PackagesAreInstalledIntoTheStandardSdkAndDetected (bool sdCard)
	{
		string sdk = Path.Combine (home, "Library", "Android", "sdk");
		string avds = Path.Combine (home, ".android");
		Remove (sdk, avds);
		if (!sdCard)
			InstallationState.Instance.SetInstallationPath (File.ReadAllText (Path.Combine (store, "InstallationManifest.xml")).Replace ("<SdCardSize>512</SdCardSize>", ""), force: true);
		try {
			ISoftwareItem item = Item ("ASDK");
			Assert.IsType<AndroidSoftwareItem> (item);
			Assert.True (item.NeedsUpdate ());
			Assert.False (item.IsInstalled);

			DownloadAndInstall (item);

			foreach (string package in new [] { "tools/mksdcard", "platform-tools/adb", "build-tools/30.0.2/aapt", "emulator/emulator",
					"ndk/21.3.6528147/ndk-build", "platforms/android-29/android.jar", "system-images/android-29/google_apis/x86/userdata.img" })
				Assert.True (File.Exists (Path.Combine (sdk, package)), package);
			Assert.Equal (sdk, PreferredPath ("android-sdk"));
			string avd = Path.Combine (avds, "avd", "Android_Emulator.avd");
			Assert.Contains (sdCard ? "hw.sdCard=yes" : "hw.sdCard=no", File.ReadAllText (Path.Combine (avd, "config.ini")));
			Assert.Equal (sdCard, File.Exists (Path.Combine (avd, "sdcard.img")));

			ISoftwareItem again = Fresh (item);
			Assert.False (again.NeedsUpdate (), $"the Android SDK still needs installing; see {Utilities.LogFilePath}");
			Assert.True (again.IsInstalled);
		} finally {
			Remove (sdk, avds);
		}
	}

	// The accelerator's zip carries a script run with privileges (here as the current user) that installs the
	// kernel extension; the item finds it again through kextfind.
	[Fact]
	public void Haxm_ScriptInstallsTheExtensionAndItIsDetected ()
	{
		const string kext = "/Library/Extensions/intelhaxm.kext";
		RequireMacFolders (kext);
		Remove (kext);
		try {
			ISoftwareItem item = Item ("HAXM");
			Assert.IsType<HAXMSoftwareItem> (item);
			item.NeedsUpdate ();
			Assert.False (item.IsInstalled);

			DownloadAndInstall (item);

			ISoftwareItem again = Fresh (item);
			again.NeedsUpdate ();
			Assert.True (again.IsInstalled);
			Assert.Equal (new Version (7, 6, 5), again.InstalledVersion);
		} finally {
			Remove (kext);
		}
	}

	// A damaged package: the check the download cache uses finds it invalid, and installing it fails with the
	// installer's own error, the installation status set to failed.
	[Fact]
	public void CorruptPackage_FailsValidationAndTheFailureIsReported ()
	{
		string dir = Path.Combine (root, "corrupt");
		Directory.CreateDirectory (dir);
		string zip = Path.Combine (dir, "openjdk-damaged.zip");
		byte [] bytes = File.ReadAllBytes (Path.Combine (store, "openjdk-11.0.10.9.zip"));
		for (int i = 40; i < bytes.Length - 200; i++)
			bytes [i] ^= 0x5a;
		File.WriteAllBytes (zip, bytes);
		Assert.False (Utilities.ValidateDownloadedFile (zip, bytes.Length));

		var entry = (XmlElement) new XmlDocument ().ReadNode (XmlReader.Create (new StringReader (
			"<Update><Name>Java Development Kit</Name><GenericName>OpenJDK</GenericName><Version>11.0.10.9</Version>" +
			$"<Url>{new Uri (zip).AbsoluteUri}</Url></Update>")));
		var item = new MicrosoftOpenJDK ();
		item.Init (new UpdateInfo (entry, 1));
		var state = InstallationState.Instance;
		state.Failure = false;

		var ex = Assert.Throws<InstallException> (() => DownloadAndInstall (item));

		Assert.Contains ("openjdk-damaged.zip", ex.Message);
		Assert.Equal (InstallationStatus.Failed, state.Status);
		Assert.True (state.Failure);
		Assert.True (Fresh (item).NeedsUpdate ());
	}

	static ISoftwareItem Item (string genericName)
	{
		ISoftwareItem item = InstallationState.Instance.SoftwareItems.Values.FirstOrDefault (i => i?.GenericName == genericName);
		Assert.NotNull (item);
		return item;
	}

	/// <summary>
	/// A new item of the same class for the same manifest entry, as the next run of the installer makes.
	/// </summary>
	static ISoftwareItem Fresh (ISoftwareItem item)
	{
		var fresh = (ISoftwareItem) Activator.CreateInstance (item.GetType ());
		fresh.Init ((UpdateInfo) item.Info);
		return fresh;
	}

	/// <summary>
	/// What the installation page does for a selected item: queue its downloads, run the download service,
	/// and install once the download is in. The download loop stops afterwards, as on quitting.
	/// </summary>
	static void DownloadAndInstall (ISoftwareItem item)
	{
		var state = InstallationState.Instance;
		item.EnqueueDownloads ();
		Assert.NotNull (item.DownloadItem);
		Assert.True (TasksManager.Instance.StartDownloads (true));
		try {
			Assert.True (item.Install (1));
		} finally {
			state.ResetCancellationToken ();
		}
	}

	static string PreferredPath (string setting)
	{
		var doc = new XmlDocument ();
		doc.Load (Path.Combine (home, "Library", "Preferences", "Xamarin", "monodroid-config.xml"));
		return ((XmlElement) doc.DocumentElement.SelectSingleNode (setting))?.GetAttribute ("path");
	}

	internal static void BuildStore (string dir)
	{
		string start = Path.Combine (CommonUtilities.FindToolsDirectory (), "..", "server", "start");
		var psi = new ProcessStartInfo ("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
		foreach (string a in new [] { start, "--build-only", dir })
			psi.ArgumentList.Add (a);
		using var p = Process.Start (psi);
		string output = p.StandardOutput.ReadToEnd () + p.StandardError.ReadToEnd ();
		p.WaitForExit ();
		Assert.True (p.ExitCode == 0, output);
	}

	/// <summary>
	/// The first existing folder above each path must be writable by this user, or the installers cannot
	/// put anything there.
	/// </summary>
	static void RequireMacFolders (params string [] paths)
	{
		foreach (string path in paths) {
			string dir = Path.GetDirectoryName (path);
			while (!Directory.Exists (dir))
				dir = Path.GetDirectoryName (dir);
			Assert.True (Mono.Unix.Native.Syscall.access (dir, Mono.Unix.Native.AccessModes.W_OK) == 0,
				$"'{dir}' is not writable by this user: prepare the macOS folders as the README says");
		}
	}

	// Removes installed software from the shared macOS folders (a link itself, not what it points to).
	internal static void Remove (params string [] paths)
	{
		foreach (string path in paths) {
			if (Directory.Exists (path) && new DirectoryInfo (path).LinkTarget == null)
				Directory.Delete (path, true);
			else if (File.Exists (path) || Directory.Exists (path))
				File.Delete (path);
		}
	}
}
