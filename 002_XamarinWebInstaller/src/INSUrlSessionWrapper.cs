/*
 * Disposable wrapper that creates NSUrlSession download and data tasks; only the data task takes a
 * completion handler.
 */
using System;
using Foundation;

namespace Xamarin.Web.Installer
{
	public interface INSUrlSessionWrapper : IDisposable
	{
		NSUrlSessionDownloadTask CreateDownloadTask (NSUrlRequest request);
		NSUrlSessionDataTask CreateDataTask (NSUrlRequest request, NSUrlSessionResponse completionHandler);
	}
}
