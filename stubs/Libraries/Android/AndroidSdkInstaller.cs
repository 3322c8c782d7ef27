// Replacement of the outside Android SDK installer library (small working stand-in): finds the SDK folders on this machine, reads the package repository file, and installs packages by unpacking their zips into an SDK.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Xml;

using Kajabity.Tools.Java;

using Xamarin.AndroidTools;
using Xamarin.Installer.AndroidSDK.Common;
using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	/// <summary>
	/// One SDK folder: the packages installed in it, plus every package the repository offers, each
	/// with the revision installed there (if any).
	/// </summary>
	public class AndroidSdkInstance
	{
		public string Path { get; }
		/// <summary>
		/// Revision of the installed SDK tools (or platform tools); 0.0.0 when neither is installed.
		/// </summary>
		public Version Version { get; internal set; }
		public IList<IAndroidComponent> Components { get; internal set; }
		/// <summary>
		/// The set the caller chose for this SDK (see <see cref="AndroidSDKInstaller.GetInstallationSet"/>).
		/// </summary>
		public IList<IAndroidComponent> ComponentsForInstallation { get; set; }
		/// <summary>
		/// Some component of <see cref="ComponentsForInstallation"/> (of <see cref="Components"/> when that
		/// is not set) is missing or outdated.
		/// </summary>
		public bool NeedsUpdate {
			get {
				if (ComponentsForInstallation != null)
					return ComponentsForInstallation.AnyOutdated () || ComponentsForInstallation.AnyNotInstalled ();
				return Components != null && Components.AnyOutdated ();
			}
		}
		public bool Selected { get; set; }
		/// <summary>
		/// The SDK is in the standard location, ~/Library/Android/sdk.
		/// </summary>
		public bool IsOfficial { get; internal set; }
		/// <summary>
		/// The SDK the IDE is set to use or, when it is set to none found here, the standard one.
		/// </summary>
		public bool IsDefault { get; internal set; }

		internal AndroidSdkInstance (string path)
		{
			Path = path;
			Version = new Version (0, 0, 0);
			Components = new List<IAndroidComponent> ();
		}

		/// <summary>
		/// Bytes to download for those of <paramref name="components"/> that are missing or outdated in
		/// this SDK (matched by package path), plus their unpacked size when <paramref name="includeInstallSize"/>.
		/// An archive whose size the repository does not give is measured at its URL.
		/// </summary>
		public ulong GetDownloadSize (AndroidSDKInstaller installer, IList<IAndroidComponent> components, bool includeInstallSize)
		{
			if (installer == null)
				throw new ArgumentNullException (nameof (installer));
			ulong total = 0;
			foreach (IAndroidComponent c in (components ?? new List<IAndroidComponent> ()).Where (c => c != null).DistinctBy (c => c.Path)) {
				IAndroidComponent own = Components.FirstOrDefault (o => o.Path == c.Path) ?? c;
				if (own.IsInstalled && !own.IsOutdated)
					continue;
				foreach (Archive archive in own.Archives) {
					total += installer.GetArchiveSize (archive);
					if (includeInstallSize && archive.Url != null)
						total += installer.Helpers.GetAndroidComponentOnDiskSize (archive.Url);
				}
			}
			return total;
		}

		internal string PackageDirectory (string packagePath)
		{
			return System.IO.Path.Combine (Path, packagePath.Replace (';', '/'));
		}

		internal void UpdateVersion ()
		{
			IAndroidComponent tools = Components.AllTools ().FirstOrDefault (c => c.IsInstalled) ?? Components.AllPlatformTools ().FirstOrDefault (c => c.IsInstalled);
			Version = tools?.InstalledRevision.ToVersion () ?? new Version (0, 0, 0);
		}
	}

	/// <summary>
	/// What a progress handler gets: a status line and how far the installation is, 0 to 100.
	/// </summary>
	public class InstallationProgressEventArgs : EventArgs
	{
		public string Message { get; set; }
		public double Percentage { get; set; }
	}

	/// <summary>
	/// The handlers of <see cref="AndroidSDKInstaller.InstallationProgress"/>, added with += and removed
	/// with -=. A handler may take any event-args type of its own: it gets a new instance of that type
	/// with the Message and Percentage properties it has filled in.
	/// </summary>
	public sealed class InstallationProgressHandlers
	{
		readonly List<Delegate> handlers = new List<Delegate> ();

		public static InstallationProgressHandlers operator + (InstallationProgressHandlers list, Delegate handler)
		{
			list = list ?? new InstallationProgressHandlers ();
			if (handler != null) {
				lock (list.handlers)
					list.handlers.Add (handler);
			}
			return list;
		}

		public static InstallationProgressHandlers operator - (InstallationProgressHandlers list, Delegate handler)
		{
			list = list ?? new InstallationProgressHandlers ();
			if (handler != null) {
				lock (list.handlers) {
					int i = list.handlers.FindLastIndex (h => h.Equals (handler));
					if (i >= 0)
						list.handlers.RemoveAt (i);
				}
			}
			return list;
		}

		internal void Raise (object sender, string message, double percentage)
		{
			Delegate [] current;
			lock (handlers)
				current = handlers.ToArray ();
			foreach (Delegate handler in current) {
				try {
					ParameterInfo [] parameters = handler.GetType ().GetMethod ("Invoke").GetParameters ();
					if (parameters.Length != 2)
						throw new InvalidOperationException ($"A progress handler takes a sender and event data, not {parameters.Length} arguments");
					handler.DynamicInvoke (sender, MakeArgs (parameters [1].ParameterType, message, percentage));
				} catch (Exception ex) {
					Exception inner = ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
					Logger.Error ("Installation progress handler threw an exception.", inner);
				}
			}
		}

		static object MakeArgs (Type type, string message, double percentage)
		{
			var args = new InstallationProgressEventArgs { Message = message, Percentage = percentage };
			if (type.IsAssignableFrom (typeof (InstallationProgressEventArgs)))
				return args;
			object own = Activator.CreateInstance (type);
			type.GetProperty ("Message")?.SetValue (own, message);
			PropertyInfo p = type.GetProperty ("Percentage");
			if (p != null && p.CanWrite)
				p.SetValue (own, Convert.ChangeType (percentage, p.PropertyType));
			return own;
		}
	}

	/// <summary>
	/// Finds the SDKs on this machine and installs repository packages into them. The repository is an
	/// XML file: &lt;repository&gt;&lt;package path="platform-tools" version="30.0.5" url="platform-tools.zip"
	/// name="Android SDK Platform-Tools" size="1234" channel="channel-0"/&gt;…&lt;/repository&gt;, where size
	/// and channel (default channel-0, "Stable") are optional and url is relative to the repository's.
	/// An installed package is a folder &lt;sdk&gt;/&lt;path with ';' as '/'&gt; holding a source.properties
	/// with Pkg.Path and Pkg.Revision.
	/// </summary>
	public class AndroidSDKInstaller
	{
		static readonly HttpClient http = new HttpClient ();
		static readonly Channel stableChannel = new Channel ("channel-0", "Stable");

		sealed class RepositoryPackage
		{
			public string Path;
			public string Name;
			public AndroidRevision Revision;
			public Channel Channel;
			public Uri Url;
			public ulong Size;
		}

		readonly Uri repositoryUrl;
		List<RepositoryPackage> repository;
		InstallationProgressHandlers progress = new InstallationProgressHandlers ();

		internal IHelpers Helpers { get; }
		public IList<AndroidSdkInstance> DiscoveredSdkInstances { get; private set; } = new List<AndroidSdkInstance> ();

		/// <summary>
		/// Raised while <see cref="Install"/> works, once per package and once at the end.
		/// </summary>
		public InstallationProgressHandlers InstallationProgress {
			get { return progress; }
			set { progress = value ?? new InstallationProgressHandlers (); }
		}

		/// <summary>
		/// Without <paramref name="repositoryUrl"/> no repository is read, so only the installed packages
		/// are known.
		/// </summary>
		public AndroidSDKInstaller (IHelpers helpers, AndroidManifestType manifestType, Uri repositoryUrl)
		{
			Helpers = helpers ?? throw new ArgumentNullException (nameof (helpers));
			this.repositoryUrl = repositoryUrl;
		}

		string HomeDirectory => String.IsNullOrEmpty (Helpers.HomeDirectory) ? Xamarin.Installer.Common.Helpers.HomeDirectory : Helpers.HomeDirectory;

		/// <summary>
		/// ~/Library/Android/sdk, listed even when it does not exist yet, so there is always a place to install to.
		/// </summary>
		string StandardSdkPath => NormalizePath (System.IO.Path.Combine (HomeDirectory, "Library", "Android", "sdk"));

		/// <summary>
		/// Reads the repository (first time only) and lists the SDKs: the one the IDE is set to use,
		/// those in $ANDROID_HOME and $ANDROID_SDK_ROOT when they hold packages, and the standard one.
		/// </summary>
		public void Discover ()
		{
			LoadRepository ();

			var candidates = new List<string> ();
			string preferred = NormalizePath (AndroidSdk.PreferredAndroidSdkPath);
			candidates.Add (preferred);
			candidates.Add (NormalizePath (Environment.GetEnvironmentVariable ("ANDROID_HOME")));
			candidates.Add (NormalizePath (Environment.GetEnvironmentVariable ("ANDROID_SDK_ROOT")));
			string standard = StandardSdkPath;

			var instances = new List<AndroidSdkInstance> ();
			foreach (string path in candidates.Where (p => p != null).Distinct (StringComparer.Ordinal)) {
				if (path == standard)
					continue;
				AndroidSdkInstance instance = InstanceAt (path, emptyIsNew: false);
				if (instance != null)
					instances.Add (instance);
			}
			AndroidSdkInstance official = CreateInstance (standard, ScanInstalled (standard));
			official.IsOfficial = true;
			instances.Add (official);

			(instances.FirstOrDefault (i => i.Path == preferred) ?? official).IsDefault = true;
			foreach (AndroidSdkInstance i in instances)
				Logger.Info ("Android SDK at '{0}': version {1}, {2} packages installed{3}", i.Path, i.Version, i.Components.Count (c => c.IsInstalled), i.IsDefault ? " (default)" : "");
			DiscoveredSdkInstances = instances;
		}

		/// <summary>
		/// Looks for SDKs in the given folders (and, with <paramref name="includeStandardLocations"/>, where
		/// Discover () looks); FindInstance then answers for the folders that hold packages or are empty.
		/// </summary>
		public void Discover (string sdkVersion, IList<string> paths, IHelpers helpers, bool includeStandardLocations)
		{
			if (includeStandardLocations)
				Discover ();
			LoadRepository ();
			foreach (string path in paths.Select (NormalizePath).Where (p => p != null)) {
				AndroidSdkInstance instance = InstanceAt (path, emptyIsNew: true);
				if (instance != null)
					foundInstances [path] = instance;
			}
		}

		// The SDK in a folder that holds packages (or, with emptyIsNew, an empty folder: a new SDK location); else null.
		AndroidSdkInstance InstanceAt (string path, bool emptyIsNew)
		{
			Dictionary<string, JavaProperties> installed = ScanInstalled (path);
			if (installed.Count == 0 && !(emptyIsNew && Directory.Exists (path) && !Directory.EnumerateFileSystemEntries (path).Any ())) {
				Logger.Log ("No Android SDK packages in '{0}'", path);
				return null;
			}
			return CreateInstance (path, installed);
		}

		readonly Dictionary<string, AndroidSdkInstance> foundInstances = new Dictionary<string, AndroidSdkInstance> (StringComparer.Ordinal);

		public AndroidSdkInstance FindInstance (string path)
		{
			path = NormalizePath (path);
			return foundInstances.TryGetValue (path ?? "", out AndroidSdkInstance found) ? found : DiscoveredSdkInstances.FirstOrDefault (i => i.Path == path);
		}

		/// <summary>
		/// The given components that the allowed channels (all, when none are given) offer, once per package path.
		/// </summary>
		public IList<IAndroidComponent> GetInstallationSet (AndroidSdkInstance instance, IEnumerable<IAndroidComponent> components, IEnumerable<Channel> allowedChannels)
		{
			var allowed = new HashSet<Channel> (allowedChannels ?? Enumerable.Empty<Channel> ());
			var set = new List<IAndroidComponent> ();
			foreach (IAndroidComponent c in components ?? Enumerable.Empty<IAndroidComponent> ()) {
				if (c == null || set.Any (s => s.Path == c.Path))
					continue;
				if (allowed.Count > 0 && !allowed.Contains (c.Channel ?? stableChannel)) {
					Logger.Log ("Android component '{0}' is not in an allowed channel", c.Path);
					continue;
				}
				if (!c.IsInstalled && c.Archives.Count == 0)
					Logger.Warn ("Android component '{0}' is not installed in '{1}' and the repository offers no archive of it", c.Path, instance?.Path);
				set.Add (c);
			}
			return set;
		}

		/// <summary>
		/// The archives of the given components.
		/// </summary>
		public IList<Archive> GetDownloadItems (IEnumerable<IAndroidComponent> components)
		{
			return (components ?? Enumerable.Empty<IAndroidComponent> ()).Where (c => c != null).SelectMany (c => c.Archives).ToList ();
		}

		/// <summary>
		/// The archives of the SDK's installation set; with <paramref name="onlyMissingOrOutdated"/>, of
		/// those of its components that are missing or outdated.
		/// </summary>
		public IList<Archive> GetDownloadItems (AndroidSdkInstance instance, bool onlyMissingOrOutdated)
		{
			if (instance == null)
				throw new ArgumentNullException (nameof (instance));
			IList<IAndroidComponent> set = instance.ComponentsForInstallation ?? new List<IAndroidComponent> ();
			return GetDownloadItems (onlyMissingOrOutdated ? set.AllOutdatedOrMissing () : set);
		}

		/// <summary>
		/// Installs each component into the SDK folder: its archive (the file set in
		/// <see cref="Archive.DownloadedFilePath"/>, else, with <paramref name="downloadMissing"/>,
		/// downloaded now) is unpacked into &lt;sdk&gt;/&lt;path&gt;, replacing what was there, and its
		/// source.properties written.
		/// </summary>
		public void Install (AndroidSdkInstance instance, IEnumerable<IAndroidComponent> components, bool downloadMissing = false)
		{
			if (instance == null)
				throw new ArgumentNullException (nameof (instance));
			List<IAndroidComponent> list = (components ?? Enumerable.Empty<IAndroidComponent> ()).Where (c => c != null).DistinctBy (c => c.Path).ToList ();
			Directory.CreateDirectory (instance.Path);

			for (int i = 0; i < list.Count; i++) {
				IAndroidComponent c = list [i];
				progress.Raise (this, $"Installing {c.DisplayName ?? c.Path}", i * 100.0 / list.Count);
				Logger.Info ("Installing Android component '{0}' revision {1} into '{2}'", c.Path, c.Revision, instance.Path);
				InstallComponent (instance, c, downloadMissing);
				IAndroidComponent own = instance.Components.FirstOrDefault (o => o.Path == c.Path);
				foreach (AndroidComponent done in new [] { c, own }.OfType<AndroidComponent> ())
					done.InstalledRevision = c.Revision;
			}
			instance.UpdateVersion ();
			progress.Raise (this, "Android SDK components installed", 100);
		}

		void InstallComponent (AndroidSdkInstance instance, IAndroidComponent component, bool downloadMissing)
		{
			if (component.Archives.Count == 0)
				throw new InvalidOperationException ($"The repository offers no archive of Android component '{component.Path}'");

			string target = instance.PackageDirectory (component.Path);
			string work = System.IO.Path.Combine (instance.Path, ".temp", Guid.NewGuid ().ToString ("N"));
			try {
				bool first = true;
				foreach (Archive archive in component.Archives) {
					string file = archive.DownloadedFilePath;
					string downloaded = null;
					if (String.IsNullOrEmpty (file) || !File.Exists (file)) {
						if (!downloadMissing)
							throw new InvalidOperationException ($"Archive of Android component '{component.Path}' was not downloaded ({archive.Url})");
						file = downloaded = Download (archive.Url, work);
					}

					string unpacked = System.IO.Path.Combine (work, "unpacked");
					CommonUtilities.DeleteDirectoryRecursively (unpacked, true);
					ZipFile.ExtractToDirectory (file, unpacked);
					if (downloaded != null)
						File.Delete (downloaded);

					string root = ContentRoot (unpacked);
					if (first) {
						CommonUtilities.DeleteDirectoryRecursively (target, true);
						CommonUtilities.MoveDirectory (root, target);
					} else
						CommonUtilities.MoveDirectory (root, target, overwrite: true);
					first = false;
				}
				WriteSourceProperties (target, component);
			} finally {
				CommonUtilities.DeleteDirectoryRecursively (work);
				string temp = System.IO.Path.Combine (instance.Path, ".temp");
				if (Directory.Exists (temp) && !Directory.EnumerateFileSystemEntries (temp).Any ())
					Directory.Delete (temp);
			}
		}

		/// <summary>
		/// A zip holding a single folder (as SDK zips usually do) has its package in that folder.
		/// </summary>
		static string ContentRoot (string unpacked)
		{
			string [] entries = Directory.GetFileSystemEntries (unpacked);
			if (entries.Length == 1 && Directory.Exists (entries [0]))
				return entries [0];
			return unpacked;
		}

		static void WriteSourceProperties (string target, IAndroidComponent component)
		{
			string file = System.IO.Path.Combine (target, "source.properties");
			JavaProperties props = AndroidUtilities.ReadAndroidProperties (file);
			props.SetProperty ("Pkg.Path", component.Path);
			props.SetProperty ("Pkg.Revision", component.Revision?.ToString () ?? "0");
			props.SetProperty ("Pkg.Desc", component.DisplayName ?? component.Path);
			if (component.ApiLevel != null && props.GetProperty ("AndroidVersion.ApiLevel") == null)
				props.SetProperty ("AndroidVersion.ApiLevel", component.ApiLevel);
			using (var stream = File.Create (file))
				props.Store (stream, null);
		}

		static string Download (Uri url, string directory)
		{
			if (url == null)
				throw new InvalidOperationException ("Archive without URL");
			Directory.CreateDirectory (directory);
			string file = System.IO.Path.Combine (directory, "download.zip");
			Logger.Info ("Downloading {0}", url);
			if (url.IsFile) {
				File.Copy (url.LocalPath, file, true);
				return file;
			}
			using (HttpResponseMessage response = http.GetAsync (url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter ().GetResult ()) {
				response.EnsureSuccessStatusCode ();
				using (Stream input = response.Content.ReadAsStreamAsync ().GetAwaiter ().GetResult ())
				using (Stream output = File.Create (file))
					input.CopyTo (output);
			}
			return file;
		}

		internal ulong GetArchiveSize (Archive archive)
		{
			if (archive.Size == 0 && archive.Url != null) {
				try {
					archive.Size = Helpers.GetUrlContentLength (archive.Url);
				} catch (Exception ex) {
					Logger.Error ("Could not get the size of {0}", ex, archive.Url);
				}
			}
			return archive.Size;
		}

		AndroidSdkInstance CreateInstance (string path, Dictionary<string, JavaProperties> installed)
		{
			var instance = new AndroidSdkInstance (path);
			var components = new List<IAndroidComponent> ();
			foreach (RepositoryPackage package in repository) {
				var component = new AndroidComponent (package.Path) {
					DisplayName = package.Name,
					Revision = package.Revision,
					Channel = package.Channel,
				};
				component.Archives.Add (new Archive { Owner = component, Url = package.Url, Size = package.Size });
				if (installed.TryGetValue (package.Path, out JavaProperties props))
					component.InstalledRevision = new AndroidRevision (props.GetProperty ("Pkg.Revision"), false);
				components.Add (component);
			}
			foreach (KeyValuePair<string, JavaProperties> kvp in installed) {
				if (repository.Any (p => p.Path == kvp.Key))
					continue;
				var revision = new AndroidRevision (kvp.Value.GetProperty ("Pkg.Revision"), false);
				components.Add (new AndroidComponent (kvp.Key) {
					DisplayName = kvp.Value.GetProperty ("Pkg.Desc", kvp.Key),
					Revision = revision,
					InstalledRevision = revision,
					Channel = stableChannel,
				});
			}
			instance.Components = components;
			instance.UpdateVersion ();
			return instance;
		}

		/// <summary>
		/// Installed packages by path: folders (down to four levels, hidden ones skipped) holding a
		/// source.properties with a valid Pkg.Revision. A package without Pkg.Path gets its folder's path.
		/// </summary>
		static Dictionary<string, JavaProperties> ScanInstalled (string sdkPath)
		{
			var found = new Dictionary<string, JavaProperties> (StringComparer.Ordinal);
			if (Directory.Exists (sdkPath))
				Scan (sdkPath, sdkPath, 0, found);
			return found;
		}

		static void Scan (string sdkPath, string directory, int depth, Dictionary<string, JavaProperties> found)
		{
			string propsPath = System.IO.Path.Combine (directory, "source.properties");
			if (depth > 0 && File.Exists (propsPath)) {
				JavaProperties props = AndroidUtilities.ReadAndroidProperties (propsPath);
				string path = props.GetProperty ("Pkg.Path");
				if (String.IsNullOrEmpty (path))
					path = System.IO.Path.GetRelativePath (sdkPath, directory).Replace ('/', ';');
				if (new AndroidRevision (props.GetProperty ("Pkg.Revision"), false).IsValid)
					found [path] = props;
				else
					Logger.Warn ("Android package in '{0}' has no valid Pkg.Revision", directory);
				return;
			}
			if (depth >= 4)
				return;
			try {
				foreach (string sub in Directory.EnumerateDirectories (directory)) {
					if (!System.IO.Path.GetFileName (sub).StartsWith (".", StringComparison.Ordinal))
						Scan (sdkPath, sub, depth + 1, found);
				}
			} catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
				Logger.Warn ("Cannot read '{0}': {1}", directory, ex.Message);
			}
		}

		void LoadRepository ()
		{
			if (repository != null)
				return;
			var packages = new List<RepositoryPackage> ();
			if (repositoryUrl == null) {
				Logger.Warn ("No Android SDK repository given: only installed packages are known");
				repository = packages;
				return;
			}

			Logger.Info ("Reading the Android SDK repository {0}", repositoryUrl);
			if (!Helpers.DownloadToString (repositoryUrl, out string text) || String.IsNullOrEmpty (text))
				throw new InvalidOperationException ($"Could not read the Android SDK repository {repositoryUrl}");

			var doc = new XmlDocument ();
			doc.LoadXml (text);
			foreach (XmlElement e in doc.SelectNodes ("/repository/package").OfType<XmlElement> ()) {
				string path = e.GetAttribute ("path");
				string url = e.GetAttribute ("url");
				var revision = new AndroidRevision (e.GetAttribute ("version"), false);
				if (String.IsNullOrEmpty (path) || String.IsNullOrEmpty (url) || !revision.IsValid) {
					Logger.Warn ("Skipping Android repository entry without path, url or valid version: {0}", e.OuterXml);
					continue;
				}
				string channel = e.GetAttribute ("channel");
				packages.Add (new RepositoryPackage {
					Path = path,
					Name = String.IsNullOrEmpty (e.GetAttribute ("name")) ? path : e.GetAttribute ("name"),
					Revision = revision,
					Channel = String.IsNullOrEmpty (channel) || channel == stableChannel.Id ? stableChannel : new Channel (channel, channel),
					Url = new Uri (repositoryUrl, url),
					Size = UInt64.TryParse (e.GetAttribute ("size"), out ulong size) ? size : 0,
				});
			}
			Logger.Info ("The Android SDK repository offers {0} packages", packages.Count);
			repository = packages;
		}

		static string NormalizePath (string path)
		{
			if (String.IsNullOrWhiteSpace (path))
				return null;
			return System.IO.Path.TrimEndingDirectorySeparator (System.IO.Path.GetFullPath (path.Trim ()));
		}
	}
}
