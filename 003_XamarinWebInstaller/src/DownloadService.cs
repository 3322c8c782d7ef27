/*
 * Process-wide singleton that downloads queued work items one batch at a time and reports
 * progress. Run polls the queue every 100 ms until the installation is cancelled; each batch is
 * dequeued, filtered and sorted, then each item's URLs are fetched in turn through
 * Utilities.DownloadUrl, with DoDownload copying the bytes. Byte counters are shared between the
 * download thread and a one-second timer that turns them into a speed, and every change is
 * published through ProgressUpdate, with DownloadStart before the first item and DownloadEnd after
 * the batch. Failures go to the error service, mark the installation as a failed download and are
 * still passed to the item's Done callback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

using Xamarin.Web.Installer.Resources;

namespace Xamarin.Web.Installer
{
	public class DownloadService : IDisposable
	{
		/// <summary>
		/// Created eagerly; the private constructor makes this the only instance.
		/// </summary>
		static DownloadService instance               = new DownloadService ();

		Timer                  timer;
		Stopwatch              watch;
		/// <summary>
		/// Sum of expected sizes for the current batch; it is only computed while it is zero, so it
		/// covers the first batch after ResetProgress.
		/// </summary>
		ulong                  totalToDownload;
		ulong                  downloadedSoFar;
		ulong                  previousDownloadedSoFar;
 		/// <summary>
 		/// Bytes received during the last timer second; written and read through Interlocked, so
 		/// the 64-bit value is never seen half-updated.
 		/// </summary>
 		long                   bytesPerSecond;
		ulong                  downloadedSoFarSnapshot; // Used to carry the "downloaded so far" over the download end event

		DownloadService ()
		{
			DownloadItems = new ConcurrentQueue<DownloadServiceWorkItem> ();

			bytesPerSecond = 0;
			ResetProgress ();
		}

		public static DownloadService Instance {
			get { return instance; }
		}

		/// <summary>
		/// Download queue. When filling the queue, supply ALL items at the same
		/// time to be able to calculate total download size.
		/// </summary>
		public ConcurrentQueue<DownloadServiceWorkItem> DownloadItems { get; private set; }

		/// <summary>
		/// This property is true until the last outstanding download in a set finishes
		/// </summary>
		public bool InProgress { get; private set; }

		public event EventHandler<DownloadServiceStatusUpdateEventArgs>   StatusUpdate;
		public event EventHandler<DownloadServiceProgressUpdateEventArgs> ProgressUpdate;
		public event EventHandler<DownloadServiceProgressUpdateEventArgs> DownloadStart;
		public event EventHandler<DownloadServiceProgressUpdateEventArgs> DownloadEnd;

		public ulong TotalToDownload
		{
			get { return totalToDownload; }
		}

		public int TotalComponentsToDownloadCount { get; private set; }

		~DownloadService ()
		{
			Dispose (disposing: false);
		}

		public void Dispose ()
		{
			Dispose (disposing: true);
			// Take yourself off the Finalization queue
			// to prevent finalization code for this object
			// from executing a second time.
			GC.SuppressFinalize (this);
		}

		/// <summary>
		/// Leaves bytesPerSecond and the queue alone; calling it before filling the queue lets the
		/// next batch recompute the total.
		/// </summary>
		public void ResetProgress ()
		{
			totalToDownload           = 0;
			downloadedSoFar           = 0;
			previousDownloadedSoFar   = 0;
			downloadedSoFarSnapshot   = 0;
		}

		void DownloadTimerTick (object state)
		{
			// The difference since the previous tick, one second earlier, is the speed; for
			// example, counts of 3,000,000 and then 4,500,000 bytes give 1,500,000 bytes per
			// second. A count that dropped (a failed item's bytes taken off) gives 0.
			Interlocked.Exchange (ref bytesPerSecond, downloadedSoFar < previousDownloadedSoFar ? 0 : (long) (downloadedSoFar - previousDownloadedSoFar));
			previousDownloadedSoFar = downloadedSoFar;
		}

		/// <summary>
		/// Orders by ascending Priority, so lower values download first, with null items before all
		/// others; List.Sort is unstable, so items of equal priority keep no set order.
		/// </summary>
		int CompareWorkItemsByPriority (DownloadServiceWorkItem a, DownloadServiceWorkItem b)
		{
			if (a == null)
				return b == null ? 0 : -1;

			if (b == null)
				return 1;

			return a.Priority.CompareTo (b.Priority);
		}

		List<DownloadServiceWorkItem> DequeueItems (bool calculateTotalToDownload)
		{
			var workItems = new List<DownloadServiceWorkItem> ();
			DownloadServiceWorkItem item;

			while (DownloadItems.TryDequeue (out item)) {
				// Skips nulls, items already taken in this batch as judged by Contains, and items
				// with no URL or only blank URLs.
				if (item == null || workItems.Contains (item))
					continue;

				if (item.Urls == null || item.Urls.Count == 0)
					continue;
			
				IEnumerable<DownloadItemUrl> usableUrls = from url in item.Urls where url != null && !String.IsNullOrEmpty (url.Url) select url;
				if (!usableUrls.Any ())
					continue;

				// Per-item counters restart at zero each time an item is dequeued; ContentSize
				// stays zero when totals are not being computed.
				item.DownloadedSoFar = 0;
				item.ContentSize = 0;
				workItems.Add (item);

				if (calculateTotalToDownload) {
					ulong size = Utilities.GetDownloadSize (usableUrls, false);
					totalToDownload += size;
					item.ContentSize = size;
				}
			}

			return workItems;
		}

		internal void Run ()
		{
			Log.Debug ("Download service starting.");

			CancellationToken token = InstallationState.Instance.CancellationToken;
			ConcurrentQueue<DownloadServiceWorkItem> items = DownloadItems;
			if (items == null) {
				Log.Debug ("Download queue does not exist");
				return;
			}

			// Counted once when Run starts, so items queued later are not included.
			TotalComponentsToDownloadCount = items.Count;
			watch = new Stopwatch ();

			while (!token.IsCancellationRequested) {
				var workItems = DequeueItems (totalToDownload == 0);
				if (workItems.Count > 0) {
					workItems.Sort (CompareWorkItemsByPriority);
					bool firstDownload = true;
					try {
						// A new one-second speed timer per batch, first firing at once; the
						// finally block disposes it and raises DownloadEnd even if a download
						// throws.
						timer = new Timer (DownloadTimerTick, null, 0, 1000);
						foreach (var item in workItems) {
							if (item == null)
								continue;
							// Restarting the stopwatch per item gives DoDownload's one-second
							// progress throttle a fresh start for each item.
							watch.Restart ();
							DownloadItem (item, firstDownload);
							if (firstDownload)
								firstDownload = false;
						}
					} finally {
						timer.Dispose ();
						timer = null;
						OnDownloadEnd ();
					}
				}
				Thread.Sleep (100);
			}
			Log.Debug ("Download service terminating.");
		}

		void DownloadItem (DownloadServiceWorkItem item, bool firstDownload)
		{
			Exception ex = null;
			var      downloadStatus = new Dictionary<string, string> (StringComparer.Ordinal);
			bool     status = true;
			string   lastUrl = null;

			string shortMessage = null;
			string detailMessage = null;
			
			try {
				if (firstDownload)
					OnDownloadStart ();

				var state = new CurrentDownloadState () { Item = item };
				OnProgressUpdate (state);
				// URLs are fetched in order; an exception from any of them skips the item's
				// remaining URLs and lands in the handlers below. downloadStatus keeps one entry
				// per distinct URL, with the last result winning.
				foreach (var urlWrapper in item.Urls) {
					string url = urlWrapper == null ? null : urlWrapper.Url;
					if (String.IsNullOrEmpty (url))
						continue;
					lastUrl = url;

					state.Url = url;
					item.CurrentUrlDownloadedSoFar = 0;

					// DoDownload is handed the response and output streams, and state carries the
					// item and current URL into every progress event.
					downloadStatus [url] = Utilities.DownloadUrl (
						url,
						DoDownload,
						OnProgressUpdate,
						false,
						state,
						60000,
						null,
						urlWrapper.DestinationFileName,
						urlWrapper.Headers,
						urlWrapper.Cookies);
				}
			} catch (WebException webEx) {
				string webExceptionReason = Utilities.FormatWebExceptionReason (webEx);
				// With a known URL, both messages name the server and the full URL; otherwise only
				// the short message, naming the requester, is set, and detailMessage stays null.
				if (!String.IsNullOrEmpty (lastUrl)) {
					shortMessage = String.Format (
						Xamarin_Web_Installer_DownloadService.Error_DownloadingFromServerWithReason,
						Utilities.GetShortServerName (lastUrl), item.ClientName, webExceptionReason);
					detailMessage = String.Format (
						Xamarin_Web_Installer_DownloadService.Error_DownloadingFromServerDetailWithReason,
						lastUrl, item.ClientName, webExceptionReason);
					
					Log.Exception ("Error downloading URL '{0}' requested by '{1}', web exception was thrown: {2}",
						webEx, lastUrl, item.ClientName, webExceptionReason);
					Log.Info ("Please run the installer again, or try downloading from the URL directly");
					Log.Info (String.Format ("If this fails, please file a bug report: {0}", Constants.FWLink.BugReport));
				}  else {
					shortMessage = String.Format (
						Xamarin_Web_Installer_DownloadService.Error_DownloadingWithReason,
						item.ClientName, webExceptionReason);
					Log.Exception ("Error while downloading one of the URLs requested by '{0}', web exception was thrown: {1}", webEx, item.ClientName, webExceptionReason);
					Log.Info (String.Format ("Please run the installer again. If this doesn't work, please file a bug report: {0}", Constants.FWLink.BugReport));
				}
				ex = webEx;
				status = false;
			} catch (Exception e) {
				if (!String.IsNullOrEmpty (lastUrl)) {
					shortMessage = String.Format (
						Xamarin_Web_Installer_DownloadService.Error_DownloadingFromServer,
						Utilities.GetShortServerName (lastUrl), item.ClientName);
					detailMessage = String.Format (
						Xamarin_Web_Installer_DownloadService.Error_DownloadingFromServerDetail,
						lastUrl, item.ClientName);
					
					Log.Exception ("Error downloading URL '{0}' requested by '{1}, exception was thrown", e, lastUrl, item.ClientName);
					Log.Info ("Please run the installer again, or try downloading from the URL directly");
					Log.Info (String.Format ("If this fails, please file a bug report: {0}", Constants.FWLink.BugReport));
				} else {
					shortMessage = String.Format (
						Xamarin_Web_Installer_DownloadService.Error_Downloading,
						item.ClientName);
					Log.Exception ("Error while downloading one of the URLs requested by '{0}', exception was thrown", e, item.ClientName);
					Log.Info (String.Format ("Please run the installer again. If this fails, please file a bug report: {0}", Constants.FWLink.BugReport));
				}

				ex = e;
				status = false;
			}

			if (!status) {
				// The snapshot keeps reported progress at the total minus only the failing URL's
				// bytes, while the counter drops all of this item's bytes. For example, with 500
				// bytes counted, 300 of them from this item and 100 from the failing URL, the
				// snapshot becomes 400, the counter 200, and OnProgressUpdate reports the larger
				// value, 400.
				downloadedSoFarSnapshot = downloadedSoFar - item.CurrentUrlDownloadedSoFar;
				downloadedSoFar -= item.DownloadedSoFar;
				ErrorService.Instance.Post (shortMessage, ErrorLocation.DownloadService, ex, detailMessage, Xamarin.Web.Installer.Reporting.InstallationFailureCause.Other);
				InstallationState.Instance.DownloadFailure = true;
			}

			try {
				// Done runs for successful and failed items alike, with the per-URL results and
				// any exception; a failure inside it is reported separately and does not stop the
				// batch.
				item.Done (status, downloadStatus, ex);
			} catch (Exception e) {
				Log.Exception ("Failed to finalize download requested by '{0}'", e, item.ClientName);
				Log.Info (String.Format ("Please run the installer again. If this fails, please file a bug report: {0}", Constants.FWLink.BugReport));
				ErrorService.Instance.Post (
					String.Format (Xamarin_Web_Installer_DownloadService.Error_ItemDone, item.ClientName),
					ErrorLocation.DownloadService,
					e,
					null,
					Xamarin.Web.Installer.Reporting.InstallationFailureCause.Other
				);
				InstallationState.Instance.DownloadFailure = true;
			}
		}

		void DoDownload (long totalBytes, Stream responseStream, Stream outputStream, object state)
		{
			// A negative length is treated as zero before it is stored as the URL's size.
			if (totalBytes < 0)
				totalBytes = 0;

			var downloadState = state as CurrentDownloadState;

			if (downloadState != null) {
				downloadState.CurrentDownloadSize = (ulong) totalBytes;
				downloadState.CurrentOperation = DownloadServiceOperationKind.Download;
			}

			// Without both streams nothing is read: the full reported length is counted as
			// downloaded at once, and one progress event is raised.
			if (responseStream == null || outputStream == null) {
				downloadedSoFar += (ulong) totalBytes;
				if (downloadState != null) {
					downloadState.Item.DownloadedSoFar += (ulong) totalBytes;
					downloadState.Item.CurrentUrlDownloadedSoFar += (ulong) totalBytes;
				}
				OnProgressUpdate (downloadState);
				return;
			}

			// Reads in 16 KiB chunks; the counters grow before each write, and progress events are
			// throttled to at most one per second of stopwatch time.
			var buffer = new byte[1024 * 16];
			int bufferSize = buffer.Length;
			int read;

			while ((read = responseStream.Read (buffer, 0, bufferSize)) > 0) {
				downloadedSoFar += (ulong) read;
				if (downloadState != null) {
					downloadState.Item.DownloadedSoFar += (ulong) read;
					downloadState.Item.CurrentUrlDownloadedSoFar += (ulong) read;
				}
				outputStream.Write (buffer, 0, read);
				if (watch.ElapsedMilliseconds >= 1000) {
					OnProgressUpdate (downloadState);
					watch.Restart ();
				}
			}
		}

		void OnStatusUpdate (string message, Exception ex = null)
		{
			if (StatusUpdate == null)
				return;

			try {
				StatusUpdate (this, new DownloadServiceStatusUpdateEventArgs {
					Message   = message,
					Exception = ex
				});
			} catch (Exception e) {
				Log.Exception ("Download status update handler threw an exception.", e);
			}
		}

		void OnDownloadStart ()
		{
			InProgress = true;

			if (DownloadStart == null)
				return;

			try {
				DownloadStart (this, new DownloadServiceProgressUpdateEventArgs {
					Start   = true
				});
			} catch (Exception e) {
				Log.Exception ("Download start notification handler failed with exception.", e);
			}
		}

		void OnDownloadEnd ()
		{
			InProgress = false;

			if (DownloadEnd == null)
				return;

			try {
				DownloadEnd (this, new DownloadServiceProgressUpdateEventArgs {
					End   = true
				});
			} catch (Exception e) {
				Log.Exception ("Download end notification handler failed with exception.", e);
			}
		}
		
		/// <summary>
		/// The event args object is created once per download state and reused for every update of
		/// that item, so handlers see the same instance change.
		/// </summary>
		void OnProgressUpdate (CurrentDownloadState state)
		{
			if (ProgressUpdate == null)
				return;
			
			try {
				ulong downloaded = Math.Max (downloadedSoFarSnapshot, downloadedSoFar);
				ulong speed = (ulong) Interlocked.Read (ref bytesPerSecond);

				if (state.EventArgs == null)
					state.EventArgs = new DownloadServiceProgressUpdateEventArgs ();
				
				state.EventArgs.Downloaded       = downloaded;
				state.EventArgs.TotalToDownload  = totalToDownload;
				state.EventArgs.Speed            = speed;
				state.EventArgs.Url              = state.Url;
				state.EventArgs.UrlDownloadSize  = state.CurrentDownloadSize;
				state.EventArgs.Item             = state.Item;
				state.EventArgs.Operation		 = state.CurrentOperation;

				ProgressUpdate (this, state.EventArgs);
			} catch (Exception e) {
				// Don't allow exceptions to propagate to the client side
				Log.Exception ("Download progress update handler failed with exception.", e);
			}
		}

		protected virtual void Dispose (bool disposing)
		{
			// The finalizer path does nothing; only an explicit Dispose releases a timer that is
			// still running.
			if (!disposing)
				return;

			if (timer != null) {
				try {
					timer.Dispose ();
					timer = null;
				} catch (Exception e) {
					Log.Exception ("Failed to dispose download service timer.", e);
				}
			}
		}
	}
}
