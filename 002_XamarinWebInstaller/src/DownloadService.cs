/*
 * Runs a polling loop that drains a queue of work items, sizes each item's URLs with HEAD
 * requests, sorts the items by priority and downloads their files one at a time into a cache
 * directory, reusing a cached file whose size checks out. Each request starts an NSUrlSession task
 * and then blocks on an AutoResetEvent that a session callback sets; the task identifier keys the
 * shared downloadTasks map that links a callback back to its waiting caller. Byte counts from the
 * session feed running totals and a speed average that ProgressUpdate reports about once a second.
 * Failures are logged, sent to telemetry and posted to ErrorService, and each processed item is
 * finished through its Done method.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;

using Foundation;

using System.IO;
using System.Net;
using System.IO.Abstractions;

using Microsoft.VisualStudio.Telemetry;
using Mono.Unix.Native;

using Xamarin.Web.Installer.Resources;
using Xamarin.Web.Installer.Reporting;

using Polly;

namespace Xamarin.Web.Installer
{
	public class DownloadService : NSObject, INSUrlSessionDownloadDelegate, IDownloader
	{
		/// <summary>
		/// Created on first read of Instance, with the cache in Utilities.DownloadsDirectory and
		/// the real file system.
		/// </summary>
		private static Lazy<DownloadService> instance = new Lazy<DownloadService>(() => new DownloadService(Utilities.DownloadsDirectory));
		/// <summary>
		/// Timeout in seconds for the HEAD size requests built in GetTotalUrlBytes.
		/// </summary>
		private const double DefaultTimeout = 5;

		/// <summary>
		/// Bytes added by DidWriteData since the last progress report; cleared when a report is
		/// raised and by ResetProgress.
		/// </summary>
		private long bytesPerSecond;
		/// <summary>
		/// Bytes received across all items until ResetProgress; DownloadItem subtracts a failed
		/// item's share back out.
		/// </summary>
		private ulong downloadedSoFar;
		/// <summary>
		/// Summed lazily by the TotalToDownload getter; zero means it has not been computed yet.
		/// </summary>
		private ulong totalToDownload;
		/// <summary>
		/// Item that DownloadItem is working on, so DidWriteData can credit its bytes to that item.
		/// </summary>
		private DownloadServiceWorkItem currentServiceWorkItem;

		// These are the items to download in this run, after the cached items have been discarded. Their
		// count constitutes total number of items for this run for the purpose of calculating the
		// percentage complete.
		private IEnumerable<DownloadServiceWorkItem> itemsToDownloadInImmediateRun;

		/// <summary>
		/// Cache lookups, deletes and moves go through this abstraction, while the returned
		/// FileInfo objects are built on the real path.
		/// </summary>
		private readonly IFileSystem fileSystem;
		private readonly string cacheBasePath;
		private readonly Stopwatch watch;
		/// <summary>
		/// Maps an NSUrlSession task identifier to the DownloadServiceItem its caller waits on;
		/// entries are added before Resume and removed after the wait, so callbacks for tasks not
		/// in the map are ignored.
		/// </summary>
		private readonly ConcurrentDictionary<nuint, DownloadServiceItem> downloadTasks;
		/// <summary>
		/// Recent samples of bytesPerSecond, trimmed so no more than six are kept; their average
		/// becomes the reported Speed.
		/// </summary>
		private readonly ConcurrentQueue<long> speedSnapshots;

		public event EventHandler<DownloadServiceProgressUpdateEventArgs> ProgressUpdate;
		/// <summary>
		/// DownloadStart fires before the first item of a run, and DownloadEnd fires after the
		/// run's loop, even when the loop threw.
		/// </summary>
		public event EventHandler<DownloadServiceProgressUpdateEventArgs> DownloadStart;
		public event EventHandler<DownloadServiceProgressUpdateEventArgs> DownloadEnd;

		public static DownloadService Instance {
			get { return instance.Value; }
		}

		/// <summary>
		/// Producers enqueue work here; Run drains the whole queue on each pass, so items added
		/// during a batch wait for the next pass.
		/// </summary>
		public ConcurrentQueue<DownloadServiceWorkItem> DownloadItems {
			get;
			private set;
		}

		/// <summary>
		/// Set from the queue length once when Run starts, before duplicates and items without
		/// usable URLs are dropped.
		/// </summary>
		public int TotalComponentsToDownloadCount {
			get;
			private set;
		}

		/// <summary>
		/// Set true by OnDownloadStart and false when a batch finishes.
		/// </summary>
		public bool InProgress {
			get;
			private set;
		}

		/// <summary>
		/// Builds a new wrapper around this object on every access; virtual so a subclass can
		/// supply a different one.
		/// </summary>
		public virtual INSUrlSessionWrapper UrlSessionWrapper {
			get { return new NSUrlSessionWrapper (this); }
		}

		public ulong TotalToDownload {
			get {
				// Summed on the first read that finds zero, from the current batch's ContentSize
				// values: items of 100 and 250 bytes give 350. Once nonzero, the stored sum is
				// returned as it is.
				if (totalToDownload == 0) {
					itemsToDownloadInImmediateRun?.ToList ().ForEach (di => {
						totalToDownload += di.ContentSize;
					});
				}

				return totalToDownload;
			}
		}

		/// <summary>
		/// Used by the lazy Instance to build the service on the real disk.
		/// </summary>
		DownloadService (string cacheBasePath)
			: this (cacheBasePath, new FileSystem ()) { }

		/// <summary>
		/// Throws on an empty path or a null file system, then creates the cache directory if it is
		/// absent.
		/// </summary>
		public DownloadService (string cacheBasePath, IFileSystem fileSystem)
		{
			if (string.IsNullOrEmpty (cacheBasePath))
				throw new ArgumentException ("cacheBasePath");

			this.cacheBasePath = cacheBasePath;
			this.fileSystem = fileSystem ?? throw new ArgumentNullException ("fileSystem");

			downloadTasks = new ConcurrentDictionary<nuint, DownloadServiceItem> ();
			speedSnapshots = new ConcurrentQueue<long> ();
			DownloadItems = new ConcurrentQueue<DownloadServiceWorkItem> ();

			watch = new Stopwatch ();

			ResetProgress ();

			// With the directory in place, DidFinishDownloading can move files into it without
			// checking first.
			if (!fileSystem.Directory.Exists (cacheBasePath))
				fileSystem.Directory.CreateDirectory (cacheBasePath);
		}

		/// <summary>Resets progress related variables.</summary>
		public void ResetProgress ()
		{
			downloadedSoFar = 0;
			bytesPerSecond = 0;
		}

		/// <summary>
		/// Drains DownloadItems into a list. It drops nulls, repeats of the same instance, and
		/// items with no URL that is non-null with nonempty text. Each kept item has its progress
		/// cleared and its ContentSize set by querying its valid URLs, which blocks on one HEAD
		/// request per URL before any download starts.
		/// </summary>
		private List<DownloadServiceWorkItem> DequeueItems ()
		{
			var res = new List<DownloadServiceWorkItem> ();
			DownloadServiceWorkItem item;
			while (DownloadItems.TryDequeue (out item)) {
				if (item == null || res.Contains (item) ||
				    item.Urls == null || item.Urls.Count == 0) {
					continue;
				}

				// This is a lazy query, enumerated once by Any and again by GetDownloadSize.
				var validUrls = item.Urls.Where (url => {
					return url != null && !String.IsNullOrEmpty (url.Url);
				});

				// Makes sure we use only valid urls for the current item.
				if (!validUrls.Any ()) {
					continue;
				}

				item.DownloadedSoFar = 0;
				item.ContentSize = GetDownloadSize (validUrls);

				res.Add (item);
			}
			return res;
		}

		/// <summary>
		/// Loops until the installation's cancellation token is signalled, draining the queue every
		/// 100 ms and downloading each batch on the calling thread; both the loop and every
		/// download block that thread.
		/// </summary>
		internal void Run ()
		{
			Log.Debug("Download service starting.");
			
			CancellationToken restartToken = InstallationState.Instance.CancellationToken;
			var downloadQueue = DownloadItems;
			if (downloadQueue == null) {
				Log.Debug("Download queue does not exist");
				return;
			}

			// This count includes entries that DequeueItems later drops.
			TotalComponentsToDownloadCount = downloadQueue.Count;

			while (!restartToken.IsCancellationRequested) {
				itemsToDownloadInImmediateRun = DequeueItems ();
				if (itemsToDownloadInImmediateRun != null && itemsToDownloadInImmediateRun.Any ()) {
					// A new batch: its total is summed again on the next read.
					totalToDownload = 0;
					// Lower Priority values go first, and OrderBy is stable, so equal priorities
					// keep their queue order: priorities 2, 0, 1 run as 0, 1, 2.
					itemsToDownloadInImmediateRun = itemsToDownloadInImmediateRun.OrderBy (item => item.Priority);

					// Only the first item of a batch raises DownloadStart.
					var firstDownload = true;
					try {
						foreach (var item in itemsToDownloadInImmediateRun) {
							if (item == null)
								continue;

							// Restarting the watch per item means each item's speed samples
							// measure from that item's own start.
							watch.Restart ();

							DownloadItem (item, firstDownload);
							if (firstDownload)
								firstDownload = false;
						}
					} finally {
						// Runs even when the loop throws, so listeners get End for every batch
						// that had items.
						InProgress = false;

						var evt = DownloadEnd;
						if (evt != null)
							evt (this, new DownloadServiceProgressUpdateEventArgs { End = true });
					}
				}

				// After each run, pause for a while to save on CPU and wait to see if
				// asked to do anything else.
				Thread.Sleep (100);
			}
		}

		/// <summary>
		/// Downloads each nonempty URL of the item in order, recording URL to local path in
		/// downloadedFiles and stopping at the first failure. On failure it builds an error heading
		/// and detail, logs an install failure, posts to ErrorService and sets DownloadFailure.
		/// Done is called either way with whatever was gathered.
		/// </summary>
		void DownloadItem (DownloadServiceWorkItem item, bool firstDownload)
		{
			Exception exception = null;
			// Keys are URL strings compared exactly; a repeated URL overwrites its earlier entry.
			var downloadedFiles = new Dictionary<string, string> (StringComparer.Ordinal);
			bool success = true;
			string itemUrl = null;
			string errorHeading = null;
			string errorDetail = null;

			try {
				if (firstDownload)
					OnDownloadStart ();
				
				var downloadState = new CurrentDownloadState { Item = item };

				// Lets DidWriteData credit incoming bytes to this item.
				currentServiceWorkItem = item;
				foreach (var url in item.Urls) {
					var urlStr = url?.Url;
					if (string.IsNullOrEmpty (urlStr))
						continue;

					// Kept so the catch block can name the failing URL; it stays null if the
					// exception comes before the first URL is reached.
					itemUrl = urlStr;
					downloadState.Url = urlStr;
					item.CurrentUrlDownloadedSoFar = 0;

					// Declared per URL, so a Success event is posted only for a URL that itself
					// needed a retry.
					Exception badFileDescriptorException = null;

					// Retry(3) allows up to four attempts and retries only
					// BadFileDescriptorException; any other exception, or a fourth bad descriptor,
					// reaches the catch below. Each retry records the fault and posts a Failure
					// event.
					Policy.Handle<BadFileDescriptorException> ()
						.Retry (3, (ebadfException, retryCount) => {
							if (ebadfException == null)
								return;

							badFileDescriptorException = ebadfException;

							Analytics.session.PostOperation (
								"xamarininstaller/logging/error/retry/descriptor",
								TelemetryResult.Failure);
						}).Execute (() => {
							// May return a valid cached file without touching the network.
							var fi = DownloadFile (new Uri (urlStr), url.Cookies);
							downloadedFiles [urlStr] = fi.FullName;

							// True only when this URL succeeded after at least one bad-descriptor
							// retry.
							bool faultHappened = badFileDescriptorException != null;

							if (faultHappened) {
								Analytics.session.PostOperation (
									"xamarininstaller/logging/error/retry/descriptor",
									TelemetryResult.Success);
							}
						});
				}
			} catch (Exception ex) {
				// The message names the server and URL when one was being attempted, and falls
				// back to a generic text otherwise.
				if (!string.IsNullOrEmpty (itemUrl)) {
					errorHeading = string.Format (
						Xamarin_Web_Installer_DownloadService.Error_DownloadingFromServer,
						Utilities.GetShortServerName (itemUrl),
						item.ClientName);

					errorDetail = string.Format (
						Xamarin_Web_Installer_DownloadService.Error_DownloadingFromServerDetail,
						itemUrl,
						item.ClientName);

					Log.Exception ("Error downloading URL '{0}' requested by '{1}, exception was thrown", ex, itemUrl, item.ClientName);
					Log.Info ("Please run the installer again, or try downloading from the URL directly");
					Log.Info (string.Format ("If this fails, please file a bug report: {0}", Constants.FWLink.BugReport));
				} else {
					errorHeading = string.Format (
						Xamarin_Web_Installer_DownloadService.Error_Downloading,
						item.ClientName);

					Log.Exception ("Error while downloading one of the URLs requested by '{0}', exception was thrown", ex, item.ClientName);
					Log.Info (string.Format ("Please run the installer again. If this fails, please file a bug report: {0}", Constants.FWLink.BugReport));
				}

				exception = ex;
				success = false;

				Utilities.LogStatus (
					status: InstallationStatus.Failed,
					failureCause: InstallationFailureCause.NetworkConnectionOrSever,
					ex: ex,
					storeInGlobalState: true,
					itemName: itemUrl,
					state: "Download");
			}

			if (!success) {
				// Takes the failed item's bytes back out of the overall count: 900 downloaded, 300
				// of them from this item, leaves 600.
				downloadedSoFar -= item.DownloadedSoFar;
				ErrorService.Instance.Post (errorHeading, ErrorLocation.DownloadService, exception, errorDetail, InstallationFailureCause.Other);

				InstallationState.Instance.DownloadFailure = true;
			}

			// Done raises the item's Completed handlers; their exceptions are caught here so one
			// item cannot stop the batch.
			try {
				item.Done (success, downloadedFiles, exception);
			} catch (Exception ex) {
				Log.Exception ("Failed to finalize download requested by '{0}'", ex, item.ClientName);
				Log.Info (string.Format ("Please run the installer again. If this fails, please file a bug report: {0}", Constants.FWLink.BugReport));

				ErrorService.Instance.Post (
					string.Format (Xamarin_Web_Installer_DownloadService.Error_ItemDone, item.ClientName),
					location: ErrorLocation.DownloadService,
					ex: ex);

				InstallationState.Instance.DownloadFailure = true;
			}
		}

		/// <summary>
		/// Sets InProgress and raises DownloadStart, logging and swallowing handler exceptions so
		/// downloading continues.
		/// </summary>
		void OnDownloadStart ()
		{
			// Start of a new set of downloads. Everything before it is "done".
			InProgress = true;

			var evt = DownloadStart;
			if (evt == null)
				return;

			try {
				evt (this, new DownloadServiceProgressUpdateEventArgs { Start = true });
			} catch (Exception ex) {
				Log.Exception ("Download start notification handler failed with exception.", ex);
			}
		}

		#region NSUrlSessionDelegate

		/// <summary>
		/// Only a non-null error for a task still in downloadTasks is turned into an exception that
		/// wakes the waiting caller; with a null error nothing happens here.
		/// </summary>
		[Export ("URLSession:task:didCompleteWithError:")]
		public void DidCompleteWithError (NSUrlSession session, NSUrlSessionTask task, NSError error)
		{
			DownloadServiceItem downloadServiceItem;
			if (error != null && downloadTasks.TryGetValue (task.TaskIdentifier, out downloadServiceItem)) {
				HandleNativeError (error, downloadServiceItem);
			}
		}

		#endregion

		#region INSUrlSessionDownloadDelegate

		/// <summary>
		/// Moves the file the session wrote into the cache under the last segment of the URL path,
		/// replacing any earlier copy, then stores its FileInfo and wakes the waiting DownloadFile.
		/// </summary>
		[Export ("URLSession:downloadTask:didFinishDownloadingToURL:")]
		public void DidFinishDownloading (NSUrlSession session, NSUrlSessionDownloadTask downloadTask, NSUrl location)
		{
			DownloadServiceItem downloadServiceItem;
			if (!downloadTasks.TryGetValue (downloadTask.TaskIdentifier, out downloadServiceItem))
				return;

			// The name comes from the request as it stands after any redirects.
			var url = downloadTask.CurrentRequest.Url;
			if (location == null) {
				downloadServiceItem.Exception = new ArgumentNullException ("location", string.Format("Error downloading {0}. ", url.AbsoluteString) +
					"NSUrlSession didn't report any errors although the location of the downloaded file is set to `null`");
				downloadServiceItem.AutoresetEvent.Set ();
			}

			var fileName = fileSystem.Path.GetFileName (url.Path);
			var filePath = fileSystem.Path.Combine (cacheBasePath, fileName);

			// Remove the file in the destination if it exists
			if (fileSystem.File.Exists (filePath))
				fileSystem.File.Delete (filePath);

			// The session may delete its temporary file once this callback returns, so the file is
			// moved out here.
			fileSystem.File.Move (location.Path, filePath);

			if (!fileSystem.File.Exists (filePath)) {
				downloadServiceItem.Exception = new FileNotFoundException (string.Format ("Error downloading {0}. ", url.AbsoluteUrl) +
					"NSUrlSession didn't report any errors and returned location that points to non-existent file", location.Path);
				downloadServiceItem.AutoresetEvent.Set ();
			}

			downloadServiceItem.FileInfo = new FileInfo (filePath);
			downloadServiceItem.AutoresetEvent.Set ();
		}

		/// <summary>
		/// Adds each chunk to the overall and item totals and raises ProgressUpdate about once a
		/// second. Samples are taken on callbacks at least 200 ms after the stopwatch restart:
		/// chunks of 100 bytes at 250, 600 and 1000 ms give samples 100, 200 and 300, so with an
		/// empty queue Speed is 200, and then the counter and the watch restart.
		/// </summary>
		[Export ("URLSession:downloadTask:didWriteData:totalBytesWritten:totalBytesExpectedToWrite:")]
		public void DidWriteData (NSUrlSession session, NSUrlSessionDownloadTask downloadTask, long bytesWritten, long totalBytesWritten, long totalBytesExpectedToWrite)
		{
			downloadedSoFar += (ulong)bytesWritten;
			if (currentServiceWorkItem != null)
				currentServiceWorkItem.DownloadedSoFar += (ulong)bytesWritten;

			var handler = ProgressUpdate;
			var args = new DownloadServiceProgressUpdateEventArgs () {
				Downloaded = downloadedSoFar,
				TotalToDownload = TotalToDownload,
				Url = downloadTask.CurrentRequest.Url.AbsoluteString,
				UrlDownloadSize = (ulong)totalBytesExpectedToWrite,
				Item = currentServiceWorkItem,
				Operation = DownloadServiceOperationKind.Download
			};

			bytesPerSecond += bytesWritten;

			if (watch.ElapsedMilliseconds >= 200) {
				if (speedSnapshots.Count > 5) {
					long val;
					speedSnapshots.TryDequeue (out val);
				}

				speedSnapshots.Enqueue (bytesPerSecond);
			}

			if (watch.ElapsedMilliseconds >= 1000) {
				// The queue cannot be empty here, because passing 1000 ms also passed the 200 ms
				// check that enqueued a sample.
				args.Speed = (ulong)speedSnapshots.Average ();
				bytesPerSecond = 0;

				if (handler != null)
					handler (this, args);

				watch.Restart ();
			}
		}

		#endregion

		/// <summary>
		/// Returns the cached copy named after the URI's last segment when its size matches a fresh
		/// HEAD query. Otherwise it starts a download task and blocks until a session callback sets
		/// the event. The map entry is removed and the item disposed whether the call returns or
		/// throws.
		/// </summary>
		public FileInfo DownloadFile (Uri uri, IEnumerable<WebNameValueItem> cookies = null)
		{
			if (uri == null)
				throw new ArgumentNullException ("uri");

			var fileName = fileSystem.Path.GetFileName (uri.ToString ());
			var filePath = fileSystem.Path.Combine (cacheBasePath, fileName);
			if (fileSystem.File.Exists (filePath)) {
				var expectedSize = GetDownloadSize (uri, cookies);
				if (Utilities.ValidateDownloadedFile (filePath, (long)expectedSize)) {
					Log.Info ("Using valid cached file: \"" + filePath + "\"");
					return new FileInfo (filePath);
				} else {
					Log.Info ("The cached file is invalid, re-downloading: \"" + filePath + "\"");
				}
			}

			var request = new NSMutableUrlRequest (new NSUrl (uri.AbsoluteUri));
			AddCookiesToRequest (request, cookies);
			var downloadTask = UrlSessionWrapper.CreateDownloadTask (request);

			var downloadServiceItem = new DownloadServiceItem () {
				SessionTask = downloadTask,
				AutoresetEvent = new AutoResetEvent (false)
			};

			// Registered before Resume so the delegate callbacks can find it.
			downloadTasks.TryAdd (downloadServiceItem.SessionTask.TaskIdentifier, downloadServiceItem);

			downloadServiceItem.SessionTask.Resume ();
			// Waits with no timeout; only a callback setting the event ends the wait.
			downloadServiceItem.AutoresetEvent.WaitOne ();

			DownloadServiceItem item;
			try {
				if (downloadServiceItem.Exception != null) {
					Log.Exception (string.Format ("Failed to download {0}", uri.AbsoluteUri), downloadServiceItem.Exception);
					// Rethrowing the stored exception lets the retry policy in DownloadItem see a
					// BadFileDescriptorException.
					throw downloadServiceItem.Exception;
				}
				return downloadServiceItem.FileInfo;
			} finally {
				downloadTasks.TryRemove (downloadServiceItem.SessionTask.TaskIdentifier, out item);
				downloadServiceItem.Dispose ();
			}
		}

		/// <summary>
		/// Adds the HEAD sizes of the non-null URLs; an unreachable URL counts as 0, so 100, failed
		/// and 50 give 150.
		/// </summary>
		public ulong GetDownloadSize (IEnumerable<DownloadItemUrl> urls)
		{
			return urls
				.Where (u => u != null)
				.Select (u => GetDownloadSize (new Uri (u.Url), u.Cookies))
				.Aggregate (0ul, (p,uSize) => p + uSize);
		}

		/// <summary>
		/// Any failure, such as a timeout or no connection, is logged and returned as 0 instead of
		/// thrown.
		/// </summary>
		public ulong GetDownloadSize (Uri uri, IEnumerable<WebNameValueItem> cookies = null)
		{
			try {
				return GetTotalUrlBytes (uri, cookies);
			} catch (Exception ex) {
				Log.Exception ("Failed to get content size at '{0}'", ex, uri.AbsoluteUri);
				return 0;
			}
		}

		/// <summary>
		/// Sends a HEAD request that bypasses local and remote caches, registers it like a
		/// download, and blocks until the completion handler stores either the content length or an
		/// exception.
		/// </summary>
		ulong GetTotalUrlBytes (Uri uri, IEnumerable<WebNameValueItem> cookies = null)
		{
			if (uri == null)
				throw new ArgumentNullException ("uri");

			ulong expectedContentLength = 0;

			var request = new NSMutableUrlRequest (new NSUrl (uri.AbsoluteUri), NSUrlRequestCachePolicy.ReloadIgnoringLocalAndRemoteCacheData, DefaultTimeout);
			request.HttpMethod = "HEAD";
			AddCookiesToRequest (request, cookies);

			// Declared before assignment so the handler can capture it and read its identifier
			// when called.
			NSUrlSessionDataTask dataTask = null;

			dataTask = UrlSessionWrapper.CreateDataTask (request, (data, response, error) => {
				DownloadServiceItem downloadServiceItem;
				if (!downloadTasks.TryGetValue (dataTask.TaskIdentifier, out downloadServiceItem))
					return;

				if (error != null)
					HandleNativeError (error, downloadServiceItem);
				else if (response == null) {
					// A reply with neither an error nor a response is treated as a missing
					// connection.
					downloadServiceItem.Exception = new NoInternetConnectionException(new NSError());
					downloadServiceItem.AutoresetEvent.Set ();
				} else {
					// An unknown length (-1) counts as 0, as a failed request does.
					expectedContentLength = response.ExpectedContentLength < 0 ? 0 : (ulong)response.ExpectedContentLength;
					downloadServiceItem.AutoresetEvent.Set ();
				}
			});

			var serviceItem = new DownloadServiceItem () {
				SessionTask = dataTask,
				AutoresetEvent = new AutoResetEvent (false)
			};

			// Registered before Resume so the completion handler can find it.
			downloadTasks.TryAdd (serviceItem.SessionTask.TaskIdentifier, serviceItem);

			serviceItem.SessionTask.Resume ();
			serviceItem.AutoresetEvent.WaitOne ();

			DownloadServiceItem item;
			try {
				if (serviceItem.Exception != null)
					throw serviceItem.Exception;
				return expectedContentLength;
			} finally {
				downloadTasks.TryRemove (serviceItem.SessionTask.TaskIdentifier, out item);
				serviceItem.Dispose ();
			}
		}

		/// <summary>
		/// Maps the error code to a distinct exception type: lost or absent connection, timeout,
		/// bad file descriptor (the only kind DownloadItem retries) or a general DownloadException.
		/// It then wakes the waiting caller.
		/// </summary>
		void HandleNativeError (NSError error, DownloadServiceItem downloadServiceItem)
		{
			if (error == null)
				throw new ArgumentNullException("error");

			switch((long)error.Code)
			{
			case (long)NSUrlError.NotConnectedToInternet:
			case (long)NSUrlError.NetworkConnectionLost:
				downloadServiceItem.Exception = new NoInternetConnectionException (error);
				break;
			case (long)NSUrlError.TimedOut:
				downloadServiceItem.Exception = new RequestTimeoutException (error);
				break;
			case (long)Errno.EBADF: // https://github.com/mono/mono/blob/9878e52a95ed20d2de8a9d85d689c875c4a46246/mcs/class/Mono.Posix/Mono.Unix/NullMapping.cs#L50
				// https://github.com/mono/mono/blob/9878e52a95ed20d2de8a9d85d689c875c4a46246/mcs/class/Mono.Posix/Mono.Unix/UnixMarshal.cs#L488
				downloadServiceItem.Exception = new BadFileDescriptorException(error);
				break;
			default:
				downloadServiceItem.Exception = new DownloadException (error);
				break;
			}

			downloadServiceItem.AutoresetEvent.Set ();
		}

		/// <summary>
		/// When cookies are given, replaces the request's headers with a single Cookie header built
		/// from the name=value pairs joined by "; "; a null or empty list leaves the request unchanged.
		/// </summary>
		void AddCookiesToRequest (NSMutableUrlRequest request, IEnumerable<WebNameValueItem> cookies = null)
		{
			if (request == null)
				throw new ArgumentNullException("request");

			if (cookies != null && cookies.Any ()) {
				var cookieStringBuilder = new System.Text.StringBuilder ();
				foreach (var c in cookies)
					cookieStringBuilder.Append (string.Format ("{0}{1}={2}", cookieStringBuilder.Length > 0 ? "; " : "", c.Name, c.Value));
				request.Headers = new NSDictionary (new NSString ("Cookie"), new NSString (cookieStringBuilder.ToString ()));
			}
		}

		protected override void Dispose (bool disposing)
		{
			Log.Debug ("Download service terminating.");
			
			if (disposing) {
				UrlSessionWrapper?.Dispose ();
			}
			base.Dispose (disposing);
		}
	}

	/// <summary>
	/// Snapshot passed to ProgressUpdate, DownloadStart and DownloadEnd; start and end events set
	/// only Start or End.
	/// </summary>
	public class DownloadServiceProgressUpdateEventArgs : EventArgs
	{
		public ulong TotalToDownload {
			get;
			internal set;
		}

		public ulong Downloaded {
			get;
			internal set;
		}

		/// <summary>
		/// Average of recent byte-count samples; set only on ProgressUpdate events.
		/// </summary>
		public ulong Speed {
			get;
			internal set;
		}

		public DownloadServiceWorkItem Item {
			get;
			internal set;
		}

		public string Url {
			get;
			internal set;
		}

		public ulong UrlDownloadSize {
			get;
			internal set;
		}

		public bool Start {
			get;
			internal set;
		}

		public bool End {
			get;
			set;
		}

		public DownloadServiceOperationKind Operation {
			get;
			set;
		}
	}

	/// <summary>
	/// A unit of work queued by a client: its URLs are downloaded in order, and Done records the
	/// outcome and raises Completed.
	/// </summary>
	public class DownloadServiceWorkItem
	{
		public event EventHandler<DownloadServiceWorkItemCompletedEventArgs> Completed;

		public List<DownloadItemUrl> Urls {
			get;
			set;
		}

		/// <summary>
		/// Lower values are downloaded earlier within a batch.
		/// </summary>
		public uint Priority {
			get;
			set;
		}

		public string ClientName {
			get;
			set;
		}

		/// <summary>
		/// Sum of the HEAD sizes of the item's valid URLs, set when the item is dequeued and
		/// cleared by Done.
		/// </summary>
		public ulong ContentSize {
			get;
			set;
		}
		public ulong DownloadedSoFar {
			get;
			set;
		}

		public ulong CurrentUrlDownloadedSoFar {
			get;
			set;
		}

		// DownloadFinished becomes true once the item has been processed,
		// regardless of whether the downloads succeeded or failed.
		public bool DownloadFinished {
			get;
			set;
		}

		public bool DownloadSuccessful {
			get;
			private set;
		}

		public Exception DownloadException {
			get;
			private set;
		}

		public Dictionary<string, string> DownloadedFilePaths {
			get;
			private set;
		}

		/// <summary>
		/// Stores the outcome and the URL-to-path map before raising Completed, so handlers can
		/// read them.
		/// </summary>
		public void Done (bool success, Dictionary<string, string> downloadedFilePaths, Exception exception)
		{
			DownloadFinished = true;
			DownloadSuccessful = success;
			DownloadException = exception;

			DownloadedFilePaths = downloadedFilePaths;

			// We have downloaded what there was to
			// download, so the total amounts are logically zeroed.
			ContentSize = 0;
			DownloadedSoFar = 0;

			var evt = Completed;
			if (evt == null)
				return;

			evt (this, new DownloadServiceWorkItemCompletedEventArgs () {
				Item = this
			});
		}
	}

	public class DownloadServiceWorkItemCompletedEventArgs : EventArgs
	{
		public DownloadServiceWorkItem Item {
			get;
			internal set;
		}
	}
}
