/*
 * Sends HTTP requests through an HttpClient backed by the native NSUrlSession handler and retries
 * sends that throw TimeoutException. Task failures are unwrapped from AggregateException so
 * callers see the inner exception. The offline-connection message is turned into a
 * NoInternetConnectionException.
 */
using Foundation;
using Polly;
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using Xamarin.Web.Installer;

namespace Xamarin.Components.Ide.Web
{
	public class NSUrlSessionRequestHelper
	{
		readonly HttpClient client;

		public NSUrlSessionRequestHelper()
		{
			client = new HttpClient(new NSUrlSessionHandler());
		}

		/// <summary>
		/// createRequest must not be null, while prepareRequest is optional; each attempt sends a
		/// new request from them, as a sent request cannot be sent again. The request is disposed
		/// when its attempt ends, but the returned response is not.
		/// </summary>
		public HttpResponseMessage GetResponse(Func<HttpRequestMessage> createRequest, Action<HttpRequestMessage> prepareRequest)
		{
			if (createRequest == null) {
				throw new ArgumentNullException(nameof(createRequest));
			}

			return ResiliencyPolicies.RetryIfTimeout(5).Execute(() => {
				using (var request = createRequest()) {
					prepareRequest?.Invoke(request);
					try {
						// With ResponseHeadersRead the send completes once headers arrive, which
						// leaves the body for the caller to read from the response.
						return client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).Result;
					} catch (AggregateException e) {
						// Prevents stack trace loss
						PreserveStackTrace(e.InnerException);

						var innerException = e.InnerException;
						if (innerException is WebException && innerException.Message == "The Internet connection appears to be offline.")
						{
							var webException = (WebException)innerException;
							throw new NoInternetConnectionException(
								message: innerException.Message,
								innerException: innerException,
								response: webException.Response,
								status: WebExceptionStatus.ConnectFailure
							);
						}

						// Any other inner exception, including TimeoutException, is rethrown
						// unwrapped so the retry policy can match it.
						throw innerException;
					}
				}
			});
		}

		// Prevents stack trace loss
		void PreserveStackTrace(Exception ex)
		{
			var context = new StreamingContext(StreamingContextStates.CrossAppDomain);
			var manager = new ObjectManager(null, context);
			var info = new SerializationInfo(ex.GetType(), new FormatterConverter());

			ex.GetObjectData(info, context);
			manager.RegisterObject(ex, 1, info);
			manager.DoFixups();
		}
	}

	public class NoInternetConnectionException : WebException
	{
		public NoInternetConnectionException(string message, Exception innerException, WebExceptionStatus status, WebResponse response)
			: base(message, innerException, status, response)
		{
		}
	}
}
