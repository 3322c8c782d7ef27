// Stand-in of the macOS Foundation framework (small working replacement): URL sessions doing real transfers with HttpClient (http, https) and local reads (file URLs).
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Foundation
{
	// Runs operations one at a time in the order added: on a pool thread, or on the main loop for MainQueue.
	public class NSOperationQueue : NSObject
	{
		static readonly NSOperationQueue main = new NSOperationQueue { isMain = true };
		readonly object gate = new object ();
		Task tail = Task.CompletedTask;
		bool isMain;

		public static NSOperationQueue MainQueue => main;

		public void AddOperation (Action operation)
		{
			if (isMain) {
				MainLoop.Post (operation);
				return;
			}
			// Each operation is chained after the previous one, so a queue made with new
			// NSOperationQueue runs one operation at a time. Foundation's NSOperationQueue runs
			// its operations concurrently unless its maximum concurrent operation count is set to
			// 1.
			lock (gate)
				tail = tail.ContinueWith (_ => {
					try {
						operation ();
					} catch (Exception e) {
						Console.Error.WriteLine ("NSOperationQueue: operation failed: " + e);
					}
				}, TaskScheduler.Default);
		}
	}

	public class NSHttpCookieStorage : NSObject
	{
		HttpClient client;

		public static NSHttpCookieStorage SharedStorage { get; } = new NSHttpCookieStorage ();

		/// <summary>
		/// Cookies are kept only in this in-memory container for the life of the process.
		/// Foundation's shared cookie storage also keeps persistent cookies on disk between
		/// launches.
		/// </summary>
		internal CookieContainer Cookies { get; } = new CookieContainer ();
		internal HttpClient Client => LazyInitializer.EnsureInitialized (ref client, () => NewClient (Cookies));

		internal static HttpClient NewClient (CookieContainer cookies) => new HttpClient (new SocketsHttpHandler {
			UseCookies = cookies != null,
			CookieContainer = cookies ?? new CookieContainer (),
		}) { Timeout = Timeout.InfiniteTimeSpan };
	}

	public class NSUrlSessionConfiguration : NSObject
	{
		public static NSUrlSessionConfiguration DefaultSessionConfiguration => new NSUrlSessionConfiguration ();

		public bool HttpShouldSetCookies { get; set; } = true;
		public NSHttpCookieStorage HttpCookieStorage { get; set; } = NSHttpCookieStorage.SharedStorage;
	}

	public enum NSUrlRequestCachePolicy : ulong
	{
		UseProtocolCachePolicy = 0,
		ReloadIgnoringLocalAndRemoteCacheData = 4,
	}

	public class NSUrlRequest : NSObject
	{
		protected string httpMethod = "GET";
		protected NSDictionary headers;

		public NSUrlRequest (NSUrl url) : this (url, NSUrlRequestCachePolicy.UseProtocolCachePolicy, 60) { }

		public NSUrlRequest (NSUrl url, NSUrlRequestCachePolicy cachePolicy, double timeoutInterval)
		{
			Url = url;
			CachePolicy = cachePolicy;
			TimeoutInterval = timeoutInterval;
		}

		public NSUrl Url { get; }
		public NSUrlRequestCachePolicy CachePolicy { get; }
		// Seconds a transfer may wait for data before it fails with TimedOut.
		public double TimeoutInterval { get; }
		public string HttpMethod => httpMethod;
		public NSDictionary Headers => headers;

		internal NSUrlRequest WithUrl (NSUrl url) => new NSUrlRequest (url, CachePolicy, TimeoutInterval) { httpMethod = httpMethod, headers = headers };
	}

	public class NSMutableUrlRequest : NSUrlRequest
	{
		public NSMutableUrlRequest (NSUrl url) : base (url) { }
		public NSMutableUrlRequest (NSUrl url, NSUrlRequestCachePolicy cachePolicy, double timeoutInterval) : base (url, cachePolicy, timeoutInterval) { }

		public new string HttpMethod { get => httpMethod; set => httpMethod = value ?? "GET"; }
		public new NSDictionary Headers { get => headers; set => headers = value; }
	}

	public class NSUrlResponse : NSObject
	{
		internal NSUrlResponse (long expectedContentLength) { ExpectedContentLength = expectedContentLength; }

		// -1 when the length is not known.
		public long ExpectedContentLength { get; }
	}

	public class NSHttpUrlResponse : NSUrlResponse
	{
		internal NSHttpUrlResponse (HttpResponseMessage message) : base (message.Content.Headers.ContentLength ?? -1)
		{
			StatusCode = (int) message.StatusCode;
			var all = new NSMutableDictionary ();
			foreach (var h in message.Headers)
				all [new NSString (h.Key)] = new NSString (string.Join (", ", h.Value));
			foreach (var h in message.Content.Headers)
				all [new NSString (h.Key)] = new NSString (string.Join (", ", h.Value));
			AllHeaderFields = all;
		}

		public nint StatusCode { get; }
		public NSDictionary AllHeaderFields { get; }
	}

	public class NSData : NSObject
	{
		readonly byte [] bytes;

		internal NSData (byte [] bytes) { this.bytes = bytes; }

		public nuint Length => (nuint) bytes.Length;
		public byte [] ToArray () => (byte []) bytes.Clone ();
		/// <summary>
		/// Gives the bytes decoded as UTF-8 text. Foundation's NSData description shows the bytes
		/// in hexadecimal instead.
		/// </summary>
		public override string ToString () => System.Text.Encoding.UTF8.GetString (bytes);
	}

	public delegate void NSUrlSessionResponse (NSData data, NSUrlResponse response, NSError error);

	public interface INSUrlSessionDelegate
	{
		// Last call for a task without completion handler; error is null on success, also for an HTTP error status.
		void DidCompleteWithError (NSUrlSession session, NSUrlSessionTask task, NSError error) { }
	}

	public interface INSUrlSessionDownloadDelegate : INSUrlSessionDelegate
	{
		// location: the temporary file, deleted when this returns.
		void DidFinishDownloading (NSUrlSession session, NSUrlSessionDownloadTask downloadTask, NSUrl location);
		// totalBytesExpectedToWrite is -1 when the length is not known.
		void DidWriteData (NSUrlSession session, NSUrlSessionDownloadTask downloadTask, long bytesWritten, long totalBytesWritten, long totalBytesExpectedToWrite) { }
	}

	// Callbacks and completion handlers run in order on the delegate queue.
	public class NSUrlSession : NSObject
	{
		static readonly HttpClient cookieless = NSHttpCookieStorage.NewClient (null);

		NSUrlSession (NSUrlSessionConfiguration configuration, INSUrlSessionDelegate sessionDelegate, NSOperationQueue delegateQueue)
		{
			Delegate = sessionDelegate;
			Queue = delegateQueue ?? new NSOperationQueue ();
			var storage = configuration?.HttpShouldSetCookies == true ? configuration.HttpCookieStorage : null;
			Client = storage?.Client ?? cookieless;
		}

		internal INSUrlSessionDelegate Delegate { get; }
		internal NSOperationQueue Queue { get; }
		internal HttpClient Client { get; }

		public static NSUrlSession FromConfiguration (NSUrlSessionConfiguration configuration, INSUrlSessionDelegate sessionDelegate, NSOperationQueue delegateQueue)
			=> new NSUrlSession (configuration, sessionDelegate, delegateQueue);

		public NSUrlSessionDownloadTask CreateDownloadTask (NSUrlRequest request) => new NSUrlSessionDownloadTask (this, request);
		public NSUrlSessionDataTask CreateDataTask (NSUrlRequest request, NSUrlSessionResponse completionHandler) => new NSUrlSessionDataTask (this, request, completionHandler);
	}

	public enum NSUrlSessionTaskState : long
	{
		Running, Suspended, Canceling, Completed
	}

	public abstract class NSUrlSessionTask : NSObject
	{
		static long lastId;
		readonly CancellationTokenSource cancel = new CancellationTokenSource ();
		CancellationTokenSource timer;
		int started;

		internal NSUrlSessionTask (NSUrlSession session, NSUrlRequest request)
		{
			Session = session;
			OriginalRequest = CurrentRequest = request ?? throw new ArgumentNullException (nameof (request));
			TaskIdentifier = (nuint) Interlocked.Increment (ref lastId);
		}

		internal NSUrlSession Session { get; }

		public nuint TaskIdentifier { get; }
		public NSUrlRequest OriginalRequest { get; }
		// The request after redirects.
		public NSUrlRequest CurrentRequest { get; private set; }
		public NSUrlResponse Response { get; private set; }
		public NSError Error { get; private set; }
		public NSUrlSessionTaskState State { get; private set; } = NSUrlSessionTaskState.Suspended;

		public void Resume ()
		{
			if (Interlocked.Exchange (ref started, 1) == 0) {
				State = NSUrlSessionTaskState.Running;
				Task.Run (RunAsync);
			}
		}

		// Ends the transfer with the Cancelled error.
		public void Cancel ()
		{
			if (State == NSUrlSessionTaskState.Completed)
				return;
			State = NSUrlSessionTaskState.Canceling;
			cancel.Cancel ();
			if (Interlocked.Exchange (ref started, 1) == 0)
				Task.Run (RunAsync);
		}

		async Task RunAsync ()
		{
			NSError error = null;
			timer = CancellationTokenSource.CreateLinkedTokenSource (cancel.Token);
			try {
				cancel.Token.ThrowIfCancellationRequested ();
				using (var body = await OpenAsync ())
					await ReceiveAsync (body, Response.ExpectedContentLength);
			} catch (Exception e) {
				error = ToError (e);
			} finally {
				timer.Dispose ();
			}
			Complete (error);
		}

		// Reads the body: the length is -1 when not known.
		internal abstract Task ReceiveAsync (Stream body, long expected);

		// Queues the final callbacks.
		internal virtual void Complete (NSError error)
		{
			Session.Queue.AddOperation (() => {
				SetCompleted (error);
				Session.Delegate?.DidCompleteWithError (Session, this, error);
			});
		}

		internal void SetCompleted (NSError error)
		{
			Error = error;
			State = NSUrlSessionTaskState.Completed;
		}

		// Reads with the request's time-out counted from now.
		internal Task<int> ReadAsync (Stream body, byte [] buffer)
		{
			Arm ();
			return body.ReadAsync (buffer, 0, buffer.Length, timer.Token);
		}

		void Arm () => timer.CancelAfter (TimeSpan.FromSeconds (CurrentRequest.TimeoutInterval > 0 ? CurrentRequest.TimeoutInterval : 60));

		async Task<Stream> OpenAsync ()
		{
			var request = OriginalRequest;
			var uri = request.Url?.Uri;
			bool head = string.Equals (request.HttpMethod, "HEAD", StringComparison.OrdinalIgnoreCase);
			if (uri != null && uri.IsFile) {
				var path = request.Url.Path;
				if (!File.Exists (path))
					throw Fail (NSUrlError.FileDoesNotExist, "The file doesn't exist.");
				Response = new NSUrlResponse (new FileInfo (path).Length);
				return head ? Stream.Null : File.OpenRead (path);
			}
			// Only http and https go to the network. Data URLs and every other non-file scheme
			// fail here with UnsupportedURL, while Foundation's URL session also loads data URLs.
			if (uri == null || (uri.Scheme != "http" && uri.Scheme != "https"))
				throw Fail (NSUrlError.UnsupportedURL, "unsupported URL");

			var message = new HttpRequestMessage (new HttpMethod (request.HttpMethod), uri);
			if (request.Headers != null)
				foreach (var h in request.Headers)
					message.Headers.TryAddWithoutValidation (h.Key.ToString (), h.Value?.ToString ());
			// This stub has no response cache, so every request reaches the server whatever the
			// policy, and the reload policy only adds a no-cache header. Foundation's default
			// session keeps responses in a shared URL cache.
			if (request.CachePolicy == NSUrlRequestCachePolicy.ReloadIgnoringLocalAndRemoteCacheData)
				message.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
			Arm ();
			var response = await Session.Client.SendAsync (message, HttpCompletionOption.ResponseHeadersRead, timer.Token);
			var final = response.RequestMessage?.RequestUri;
			if (final != null && final != uri)
				CurrentRequest = request.WithUrl (new NSUrl (final.AbsoluteUri));
			Response = new NSHttpUrlResponse (response);
			return await response.Content.ReadAsStreamAsync (timer.Token);
		}

		internal static Exception Fail (NSUrlError code, string description)
			=> new ErrorException (new NSError (NSError.NSUrlErrorDomain, (nint) (long) code, description));

		NSError ToError (Exception e)
		{
			if (e is ErrorException ee)
				return ee.Error;
			var code = NSUrlError.NetworkConnectionLost;
			if (cancel.IsCancellationRequested)
				code = NSUrlError.Cancelled;
			else if (e is OperationCanceledException || e is TimeoutException)
				code = NSUrlError.TimedOut;
			else if (FindSocketError (e) is SocketException se)
				switch (se.SocketErrorCode) {
				case SocketError.HostNotFound: case SocketError.TryAgain: case SocketError.NoData:
					code = NSUrlError.CannotFindHost; break;
				case SocketError.ConnectionRefused:
					code = NSUrlError.CannotConnectToHost; break;
				case SocketError.NetworkUnreachable: case SocketError.NetworkDown: case SocketError.HostUnreachable: case SocketError.HostDown:
					code = NSUrlError.NotConnectedToInternet; break;
				case SocketError.TimedOut:
					code = NSUrlError.TimedOut; break;
				}
			else if (!(e is HttpRequestException || e is IOException))
				code = NSUrlError.Unknown;
			var text = code switch {
				NSUrlError.Cancelled => "cancelled",
				NSUrlError.TimedOut => "The request timed out.",
				NSUrlError.CannotFindHost => "A server with the specified hostname could not be found.",
				NSUrlError.CannotConnectToHost => "Could not connect to the server.",
				NSUrlError.NotConnectedToInternet => "The Internet connection appears to be offline.",
				NSUrlError.NetworkConnectionLost => "The network connection was lost.",
				_ => e.Message,
			};
			return new NSError (NSError.NSUrlErrorDomain, (nint) (long) code, text);
		}

		static SocketException FindSocketError (Exception e)
		{
			for (; e != null; e = e.InnerException)
				if (e is SocketException se)
					return se;
			return null;
		}

		sealed class ErrorException : Exception
		{
			public ErrorException (NSError error) : base (error.LocalizedDescription) { Error = error; }
			public NSError Error { get; }
		}
	}

	// Writes the body to a temporary file, reporting DidWriteData per chunk, then DidFinishDownloading (also for an
	// HTTP error status; see Response), then DidCompleteWithError.
	public class NSUrlSessionDownloadTask : NSUrlSessionTask
	{
		string tempPath;

		internal NSUrlSessionDownloadTask (NSUrlSession session, NSUrlRequest request) : base (session, request) { }

		internal override async Task ReceiveAsync (Stream body, long expected)
		{
			var d = Session.Delegate as INSUrlSessionDownloadDelegate;
			var buffer = new byte [81920];
			long total = 0;
			FileStream file;
			try {
				tempPath = Path.Combine (Path.GetTempPath (), $"CFNetworkDownload_{Guid.NewGuid ():N}.tmp");
				file = File.Create (tempPath);
			} catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
				throw Fail (NSUrlError.CannotWriteToFile, e.Message);
			}
			using (file) {
				int n;
				while ((n = await ReadAsync (body, buffer)) > 0) {
					try {
						file.Write (buffer, 0, n);
					} catch (IOException e) {
						throw Fail (NSUrlError.CannotWriteToFile, e.Message);
					}
					total += n;
					long written = n, sum = total;
					if (d != null)
						Session.Queue.AddOperation (() => d.DidWriteData (Session, this, written, sum, expected));
				}
			}
		}

		internal override void Complete (NSError error)
		{
			var path = tempPath;
			if (error == null && Session.Delegate is INSUrlSessionDownloadDelegate d)
				Session.Queue.AddOperation (() => {
					try {
						d.DidFinishDownloading (Session, this, NSUrl.FromFilename (path));
					} finally {
						File.Delete (path);
					}
				});
			else if (path != null)
				File.Delete (path);
			base.Complete (error);
		}
	}

	// Gathers the body and calls the completion handler with it instead of the delegate.
	public class NSUrlSessionDataTask : NSUrlSessionTask
	{
		readonly NSUrlSessionResponse completionHandler;
		readonly MemoryStream received = new MemoryStream ();

		internal NSUrlSessionDataTask (NSUrlSession session, NSUrlRequest request, NSUrlSessionResponse completionHandler) : base (session, request)
		{
			this.completionHandler = completionHandler;
		}

		internal override async Task ReceiveAsync (Stream body, long expected)
		{
			var buffer = new byte [81920];
			int n;
			while ((n = await ReadAsync (body, buffer)) > 0)
				received.Write (buffer, 0, n);
		}

		internal override void Complete (NSError error)
		{
			if (completionHandler == null) {
				base.Complete (error);
				return;
			}
			Session.Queue.AddOperation (() => {
				SetCompleted (error);
				completionHandler (error == null ? new NSData (received.ToArray ()) : null, Response, error);
			});
		}
	}

	// HttpClient handler as the session does it: http(s) with the shared cookie storage, file URLs read from disk.
	public class NSUrlSessionHandler : DelegatingHandler
	{
		public NSUrlSessionHandler () : base (new SocketsHttpHandler { CookieContainer = NSHttpCookieStorage.SharedStorage.Cookies }) { }

		protected override Task<HttpResponseMessage> SendAsync (HttpRequestMessage request, CancellationToken cancellationToken)
		{
			if (!request.RequestUri.IsFile)
				return base.SendAsync (request, cancellationToken);
			var path = Uri.UnescapeDataString (request.RequestUri.AbsolutePath);
			if (!File.Exists (path))
				return Task.FromException<HttpResponseMessage> (new HttpRequestException ("The file doesn't exist: " + path, new FileNotFoundException (null, path)));
			var content = new StreamContent (request.Method == HttpMethod.Head ? Stream.Null : File.OpenRead (path));
			content.Headers.ContentLength = new FileInfo (path).Length;
			return Task.FromResult (new HttpResponseMessage (HttpStatusCode.OK) { RequestMessage = request, Content = content });
		}
	}
}
