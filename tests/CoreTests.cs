// Tests of the core's jobs: reading the manifest and sizes, downloading through DownloadService, and
// the fall-backs when a manifest or a download fails. Everything is served from a temporary folder or
// from an HttpListener on 127.0.0.1 on a port picked at run time; nothing touches the network.
using System;
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Reporting;
using Xunit;

public class CoreTests : IDisposable
{
	static readonly object envLock = new object ();
	static string root;

	readonly string dir;

	public CoreTests ()
	{
		lock (envLock) {
			if (root == null) {
				root = Path.Combine (Path.GetTempPath (), "core-tests-" + Guid.NewGuid ().ToString ("N"));
				Directory.CreateDirectory (root);
				// The cache of DownloadService.Instance and the user folders follow HomeDirectory.
				Utilities.HomeDirectory = root;
				Utilities.Init ();
				string r = root;
				AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete (r, true); } catch { } };
			}
		}
		dir = Path.Combine (root, Guid.NewGuid ().ToString ("N"));
		Directory.CreateDirectory (dir);
		Utilities.ForcedManifestUrl = null;
	}

	public void Dispose ()
	{
		Utilities.ForcedManifestUrl = null;
	}

	const string Manifest = @"<?xml version=""1.0"" encoding=""utf-8""?>
<InstallationManifest>
	<Update Selectable=""true"" UIOrder=""1"">
		<Name>IDE</Name>
		<GenericName>VisualStudioMac</GenericName>
		<Version>8.10.1.2</Version>
		<Url>{0}ide-8.10.1.2.dmg</Url>
		<DependsOn>MONO, XProfiler</DependsOn>
		<Disables>OldTool</Disables>
	</Update>
	<Update>
		<Name>Mono</Name>
		<GenericName>MONO</GenericName>
		<Version>6.12.0.122</Version>
		<Url>{0}mono-6.12.0.122.pkg</Url>
	</Update>
	<Update>
		<Name>Profiler</Name>
		<GenericName>XProfiler</GenericName>
		<Version>1.6.12.29</Version>
		<Url>{0}profiler-1.6.12.29.pkg</Url>
	</Update>
	<Update>
		<Name>Old tool</Name>
		<GenericName>OldTool</GenericName>
		<Version>1.0</Version>
		<Url>{0}oldtool-1.0.pkg</Url>
	</Update>
</InstallationManifest>";

	const string Sizes = @"<?xml version=""1.0"" encoding=""utf-8""?>
<sizes fullDownloadSize=""3500"" fullInstallSize=""9000"" totalDiskSize=""12500"">
	<url name=""ide-8\.10\.1\.2\.dmg"" address=""{0}ide-8\.10\.1\.2\.dmg"" downloadSize=""2000"" installSize=""5000""/>
	<url name=""mono-6\.12\.0\.122\.pkg"" address=""{0}mono-6\.12\.0\.122\.pkg"" downloadSize=""1500"" installSize=""4000""/>
</sizes>";

	// 1. The manifest and the sizes file are fetched as the start-up does (TasksManager.Start), here from
	// an offline store (file://), and parsed into software items with their sizes and dependencies.
	[Fact]
	public void ManifestAndSizes_BecomeSoftwareItemsWithSizesAndDependencies ()
	{
		string store = new Uri (dir + "/").AbsoluteUri;
		File.WriteAllText (Path.Combine (dir, "InstallationManifest.xml"), string.Format (Manifest, store));
		File.WriteAllText (Path.Combine (dir, "InstallationSizes.xml"), string.Format (Sizes, Regex (store)));
		var state = InstallationState.Instance;

		Utilities.ForcedManifestUrl = store + "InstallationManifest.xml";
		state.SetInstallationPath (Utilities.GetInstallerManifest (), force: true);
		Utilities.ForcedManifestUrl = store + "InstallationSizes.xml";
		InstallationSizes sizes = Utilities.GetInstallationSizes ();

		// OldTool is disabled by the IDE entry: it stays in the update list but is no software item.
		Assert.Equal (new [] { "IDE", "Mono", "Profiler", "Old tool" }, state.UpdateList.Select (u => u.Name));
		Assert.Equal (new [] { "VisualStudioMac", "MONO", "XProfiler" }, state.SoftwareItems.Values.Select (si => si.GenericName));
		Assert.Null (state.GetSoftwareItemByGenericName ("OldTool"));

		var ide = state.GetSoftwareItemByGenericName ("VisualStudioMac");
		Assert.Equal ("8.10.1.2", ide.VersionShort);
		Assert.Equal (new [] { "MONO", "XProfiler" }, ide.DependsOn);
		Assert.All (ide.DependsOn, d => Assert.NotNull (state.GetSoftwareItemByGenericName (d)));

		Assert.Equal (3500, sizes.FullDownloadSize);
		Assert.True (sizes.GetSizes (store + "mono-6.12.0.122.pkg", out long download, out long install));
		Assert.Equal ((1500L, 4000L), (download, install));
		Assert.False (sizes.GetSizes (store + "profiler-1.6.12.29.pkg", out download, out _));
		Assert.Equal (-1, download);
	}

	// 2a. Size by HEAD, then a download into the cache, both with the item's cookies; a second request for
	// the same file is served from the cache while the size on the server matches, and downloaded again
	// when it differs.
	[Theory]
	[InlineData (false, 1)]
	[InlineData (true, 2)]
	public void DownloadFile_SizesByHeadAndReusesTheCacheWhileTheSizeMatches (bool changedOnServer, int expectedGets)
	{
		using var server = new LocalServer ();
		byte [] first = Pkg ("first", 3000);
		server.Files ["/tool.pkg"] = first;
		var cache = Path.Combine (dir, "cache");
		var ds = new DownloadService (cache, new FileSystem ());
		var uri = new Uri (server.BaseUrl + "tool.pkg");
		var cookies = new [] { new WebNameValueItem { Name = "a", Value = "1" }, new WebNameValueItem { Name = "b", Value = "2" } };

		Assert.Equal ((ulong) first.Length, ds.GetDownloadSize (uri, cookies));
		Assert.Equal (1, server.Count ("HEAD", "/tool.pkg"));
		Assert.Equal (0, server.Count ("GET", "/tool.pkg"));

		FileInfo fi = ds.DownloadFile (uri, cookies);
		Assert.Equal (new [] { "a=1; b=2" }, server.Cookies.Distinct ());
		Assert.Equal (Path.Combine (cache, "tool.pkg"), fi.FullName);
		Assert.Equal (first, File.ReadAllBytes (fi.FullName));

		if (changedOnServer)
			server.Files ["/tool.pkg"] = Pkg ("second", 5000);
		fi = ds.DownloadFile (uri);

		Assert.Equal (expectedGets, server.Count ("GET", "/tool.pkg"));
		Assert.Equal (server.Files ["/tool.pkg"], File.ReadAllBytes (fi.FullName));
	}

	// 2b. The program's download run: start-up from the forced manifest URL, an item's download queued
	// and run by TasksManager, with progress reported while the (slow) file comes in.
	[Fact]
	public void StartDownloads_ReportsProgressAndHandsTheFileToTheItem ()
	{
		using var server = new LocalServer ();
		byte [] payload = Pkg ("sdk", 200_000);
		server.Files ["/sdk.pkg"] = payload;
		server.SlowPaths ["/sdk.pkg"] = TimeSpan.FromMilliseconds (2500);
		server.Files ["/InstallationManifest.xml"] = Encoding.UTF8.GetBytes (
			"<InstallationManifest><Update><Name>SDK</Name><GenericName>SomeSdk</GenericName><Version>1.0</Version>" +
			"<Url>" + server.BaseUrl + "sdk.pkg</Url></Update></InstallationManifest>");
		var state = InstallationState.Instance;
		ForgetLoadedItems (state);
		Utilities.ForcedManifestUrl = server.BaseUrl + "InstallationManifest.xml";

		var tm = TasksManager.Instance;
		tm.Start ();
		Assert.True (tm.InitialTask.Wait (TimeSpan.FromSeconds (60)));
		var item = state.SoftwareItems.Values.Single ();
		Assert.Equal ("SomeSdk", item.GenericName);

		item.EnqueueDownloads ();
		Assert.Equal ((ulong) payload.Length, item.DownloadSize);
		var work = item.DownloadItem;
		var done = new ManualResetEventSlim ();
		work.Completed += (s, e) => done.Set ();
		var progress = new ConcurrentQueue<DownloadServiceProgressUpdateEventArgs> ();
		EventHandler<DownloadServiceProgressUpdateEventArgs> onProgress = (s, e) => progress.Enqueue (e);
		tm.DownloadService.ProgressUpdate += onProgress;
		try {
			Assert.True (tm.StartDownloads (true));
			Assert.True (done.Wait (TimeSpan.FromSeconds (60)));
		} finally {
			tm.DownloadService.ProgressUpdate -= onProgress;
			// Ends the download loop, as quitting does.
			state.ResetCancellationToken ();
		}

		Assert.True (work.DownloadSuccessful, work.DownloadException?.ToString ());
		Assert.Equal (payload, File.ReadAllBytes (work.DownloadedFilePaths [server.BaseUrl + "sdk.pkg"]));
		Assert.NotEmpty (progress);
		var p = progress.First ();
		Assert.Same (work, p.Item);
		Assert.Equal ((ulong) payload.Length, p.UrlDownloadSize);
		Assert.InRange (p.Downloaded, 1UL, (ulong) payload.Length - 1);
		Assert.Equal (1, server.Count ("GET", "/sdk.pkg"));
	}

	// 3a. A manifest that cannot be downloaded gives the embedded copy.
	[Fact]
	public void GetInstallerManifest_WhenTheServerIsUnreachable_GivesTheEmbeddedManifest ()
	{
		Utilities.ForcedManifestUrl = "http://127.0.0.1:" + LocalServer.FreePort () + "/InstallationManifest.xml";

		string xml = Utilities.GetInstallerManifest ();

		Assert.False (string.IsNullOrEmpty (xml));
		Assert.Equal (Utilities.GetEmbeddedInstallerManifest (), xml);
		Assert.Contains ("<InstallationManifest>", xml);
	}

	// 3b. When the manifest file has gone missing, the items are read from the embedded manifest.
	[Fact]
	public void SoftwareItems_WhenTheManifestFileIsMissing_ComeFromTheEmbeddedManifest ()
	{
		var state = InstallationState.Instance;
		state.SetInstallationPath (string.Format (Manifest, "http://example.invalid/"), force: true);
		File.Delete (state.InstallationListPath);

		var names = state.SoftwareItems.Values.Select (si => si.GenericName).ToList ();

		var embedded = new XmlDocument ();
		embedded.LoadXml (Utilities.GetEmbeddedInstallerManifest ());
		Assert.Equal (embedded.SelectNodes ("/InstallationManifest/Update").Count, state.UpdateList.Count);
		Assert.Contains ("XAndroid", names);
		Assert.DoesNotContain ("OldTool", names);
	}

	// 3c. A manifest that does not parse fails every read, not only the first: no half-read list is kept.
	[Fact]
	public void SoftwareItems_WhenTheManifestDoesNotParse_FailEveryRead ()
	{
		var state = InstallationState.Instance;
		state.SetInstallationPath (string.Format (Manifest, "http://example.invalid/").Replace ("</InstallationManifest>", ""), force: true);

		Assert.ThrowsAny<XmlException> (() => state.UpdateList);
		Assert.ThrowsAny<XmlException> (() => state.SoftwareItems);
	}

	// 3d. A failed transfer raises the core's own exception for the kind of failure.
	[Theory]
	[InlineData ("refused", typeof (DownloadException))]
	[InlineData ("dropped", typeof (NoInternetConnectionException))]
	public void DownloadFile_WhenTheTransferFails_ThrowsTheCoresException (string failure, Type expected)
	{
		using var server = new LocalServer ();
		server.Files ["/broken.pkg"] = Pkg ("broken", 50_000);
		server.DropPaths.Add ("/broken.pkg");
		string url = failure == "refused" ? "http://127.0.0.1:" + LocalServer.FreePort () + "/broken.pkg" : server.BaseUrl + "broken.pkg";
		var ds = new DownloadService (Path.Combine (dir, "cache"), new FileSystem ());

		var ex = Record.Exception (() => ds.DownloadFile (new Uri (url)));

		Assert.IsType (expected, ex);
		Assert.False (File.Exists (Path.Combine (dir, "cache", "broken.pkg")));
	}

	// 4. IncompatibleVersions in a manifest entry: any rule matching makes a version incompatible, and
	// versions compare with missing parts as zero.
	[Theory]
	[InlineData ("5.9", true)]
	[InlineData ("6.4.1", true)]
	[InlineData ("6.4.1.0", true)]
	[InlineData ("6.4", false)]
	[InlineData ("7.0", false)]
	public void IncompatibleVersions_MatchAnyRule (string installed, bool incompatible)
	{
		var doc = new XmlDocument ();
		doc.LoadXml ("<Update><Name>Mono</Name><IncompatibleVersions><lt>6.0</lt><eq>6.4.1</eq><bad>x</bad></IncompatibleVersions></Update>");

		var info = new UpdateInfo (doc.DocumentElement, 1);

		Assert.Equal (incompatible, info.IncompatibleVersions.Matches (Version.Parse (installed)));
	}

	// 5. A task the installation waits for that ends cancelled is the user's abort, not a failure.
	[Fact]
	public void WaitForTask_WhenTheTaskIsCancelled_IsAnAbortNotAFailure ()
	{
		var state = InstallationState.Instance;
		using var cts = new CancellationTokenSource (TimeSpan.FromMilliseconds (300));
		try {
			Assert.False (TasksManager.Instance.WaitForTask (Task.Delay (TimeSpan.FromMinutes (1), cts.Token), "Delay"));
			Assert.Equal (InstallationStatus.AbortedByUser, state.Status);
		} finally {
			state.Status = InstallationStatus.InProgress;
		}
	}

	// Leaves the state as at program start (no items loaded), so that the start-up takes the manifest it
	// downloads: a manifest that fails to parse leaves ItemsLoaded false.
	static void ForgetLoadedItems (InstallationState state)
	{
		state.SetInstallationPath ("<", force: true);
		Assert.ThrowsAny<XmlException> (() => state.UpdateList);
		Assert.False (state.ItemsLoaded);
	}

	static string Regex (string s) => System.Text.RegularExpressions.Regex.Escape (s);

	// A stand-in package is a tar archive (what the cache check verifies for .pkg files).
	static byte [] Pkg (string name, int size)
	{
		var data = new byte [size];
		new Random (size).NextBytes (data);
		using var ms = new MemoryStream ();
		using (var tar = new TarWriter (ms, TarEntryFormat.Ustar, leaveOpen: true)) {
			var entry = new UstarTarEntry (TarEntryType.RegularFile, name + ".bin") { DataStream = new MemoryStream (data) };
			tar.WriteEntry (entry);
		}
		return ms.ToArray ();
	}

	// Local HTTP server: serves Files (404 otherwise), answers HEAD with the length only, sends SlowPaths
	// in chunks spread over the given time, and cuts DropPaths off after the first chunk.
	sealed class LocalServer : IDisposable
	{
		readonly HttpListener listener;
		readonly ConcurrentDictionary<string, int> counts = new ConcurrentDictionary<string, int> ();
		// The Cookie header of each request that carried one.
		public readonly ConcurrentQueue<string> Cookies = new ConcurrentQueue<string> ();

		public readonly ConcurrentDictionary<string, byte []> Files = new ConcurrentDictionary<string, byte []> ();
		public readonly ConcurrentDictionary<string, TimeSpan> SlowPaths = new ConcurrentDictionary<string, TimeSpan> ();
		public readonly System.Collections.Generic.HashSet<string> DropPaths = new System.Collections.Generic.HashSet<string> ();
		public string BaseUrl { get; }

		public LocalServer ()
		{
			for (int attempt = 0; ; attempt++) {
				var l = new HttpListener ();
				string url = "http://127.0.0.1:" + FreePort () + "/";
				l.Prefixes.Add (url);
				try {
					l.Start ();
				} catch (HttpListenerException) when (attempt < 5) {
					continue;
				}
				listener = l;
				BaseUrl = url;
				break;
			}
			Task.Run (Serve);
		}

		public static int FreePort ()
		{
			var l = new TcpListener (IPAddress.Loopback, 0);
			l.Start ();
			int port = ((IPEndPoint) l.LocalEndpoint).Port;
			l.Stop ();
			return port;
		}

		public int Count (string method, string path) => counts.TryGetValue (method + " " + path, out int n) ? n : 0;

		async Task Serve ()
		{
			while (listener.IsListening) {
				HttpListenerContext ctx;
				try {
					ctx = await listener.GetContextAsync ();
				} catch {
					return;
				}
				_ = Task.Run (() => Answer (ctx));
			}
		}

		async Task Answer (HttpListenerContext ctx)
		{
			var response = ctx.Response;
			try {
				string path = ctx.Request.Url.AbsolutePath;
				counts.AddOrUpdate (ctx.Request.HttpMethod + " " + path, 1, (_, n) => n + 1);
				if (ctx.Request.Headers ["Cookie"] != null)
					Cookies.Enqueue (ctx.Request.Headers ["Cookie"]);
				if (!Files.TryGetValue (path, out byte [] body)) {
					response.StatusCode = 404;
					response.Close ();
					return;
				}
				response.ContentLength64 = body.Length;
				if (ctx.Request.HttpMethod == "HEAD") {
					response.Close ();
					return;
				}
				bool slow = SlowPaths.TryGetValue (path, out TimeSpan time);
				int chunks = slow || DropPaths.Contains (path) ? 10 : 1;
				int size = (body.Length + chunks - 1) / chunks;
				for (int offset = 0; offset < body.Length; offset += size) {
					await response.OutputStream.WriteAsync (body, offset, Math.Min (size, body.Length - offset));
					await response.OutputStream.FlushAsync ();
					if (DropPaths.Contains (path)) {
						response.Abort ();
						return;
					}
					if (slow)
						await Task.Delay (time / chunks);
				}
				response.Close ();
			} catch {
				response.Abort ();
			}
		}

		public void Dispose ()
		{
			listener.Stop ();
			listener.Close ();
		}
	}
}
