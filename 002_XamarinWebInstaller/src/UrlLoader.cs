/*
 * Issues a GET for a URL, adding optional headers and a Cookie header, through one shared static
 * helper, and follows redirects itself. The public overload starts with a budget of ten
 * redirections. Whenever the response's request URI differs from the URL asked for, that URI is
 * fetched again with one fewer allowed. When none are left, the loader throws InstallException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

using Xamarin.Installer.Common;
using Xamarin.Components.Ide.Web;

namespace Xamarin.Web.Installer {
	public class UrlLoader {
		
		static readonly NSUrlSessionRequestHelper nativeHelper = new NSUrlSessionRequestHelper ();
		
		public static readonly Version HTTP_1_1_VERSION = new Version (1, 1);
	
		internal static HttpResponseMessage GetStandardResponse (string url, Action<HttpRequestMessage> prepareRequest, List<WebNameValueItem> headers = null, List<WebNameValueItem> cookies = null)
		{
			return GetStandardResponse (url, prepareRequest, 10, headers, cookies);
		}
		
		static HttpResponseMessage GetStandardResponse (string url, Action<HttpRequestMessage> prepareRequest, uint redirections, List<WebNameValueItem> headers = null, List<WebNameValueItem> cookies = null)
		{
			var httpMessage = nativeHelper.GetResponse (() => CreateStandardRequestMessage (url, headers, cookies), prepareRequest);
	
			var redirectUrl = httpMessage.RequestMessage.RequestUri.ToString ();
	
			// The comparison is on exact strings, so a URI whose normalized form differs from the
			// input, such as one with a trailing slash added, also counts as a redirect and uses
			// one hop.
			if (redirectUrl == url) {
				return httpMessage;
			}
	
			// The next hop makes its own response.
			httpMessage.Dispose ();

			// Test for redirects
			if (redirections == 0) {
				throw new InstallException ($"Maximum number of redirections exceeded for URL '{url}'");
			}
	
			// Starting from 10, requests run with budgets 10, 9, …, 0, so ten follow-up requests
			// are allowed and a differing URI on the eleventh response throws.
			return GetStandardResponse (redirectUrl, prepareRequest, redirections - 1, headers, cookies);
		}
	
		static HttpRequestMessage CreateStandardRequestMessage (string url, IEnumerable<WebNameValueItem> headers = null, IEnumerable<WebNameValueItem> cookies = null)
		{
			var request = new HttpRequestMessage (HttpMethod.Get, url);
	
			if (headers != null) {
				// The validating Add is used, so a content header such as Content-Type, or a
				// malformed value, throws here instead of being sent.
				headers.ToList ().ForEach (header => request.Headers.Add (header.Name, header.Value));
			}
	
			if (cookies != null) {
				SetCookies (request, cookies);
			}

			return request;
		}
	
		static void SetCookies (HttpRequestMessage request, IEnumerable<WebNameValueItem> cookies)
		{
			// Builds "name=value" pairs joined by "; ", e.g. a=1 and b=2 give "a=1; b=2". Null
			// cookies and cookies with empty values are dropped; with none left, an empty Cookie
			// header is still added.
			var cookieHeader = string.Empty;
	
			foreach (var cookie in cookies) {
				if (cookie != null && !string.IsNullOrEmpty (cookie.Value)) {
					if (cookieHeader.Length > 0) {
						cookieHeader += "; ";
					}
					cookieHeader += $"{cookie.Name}={cookie.Value}";
				}
			}
	
			request.Headers.Add ("Cookie", cookieHeader);
		}
	}
}
