/*
 * Wraps an NSUrlSession behind INSUrlSessionWrapper so that callers can create download and data
 * tasks without building the session themselves. The constructor requires a delegate, turns on
 * cookie handling against the shared cookie storage, and gives the session its own operation
 * queue, so delegate callbacks run on that queue.
 */
using System;

using Foundation;
using ObjCRuntime;

namespace Xamarin.Web.Installer
{
    public sealed class NSUrlSessionWrapper : INSUrlSessionWrapper
    {
        readonly NSUrlSession urlSession;

        public NSUrlSessionWrapper(INSUrlSessionDelegate sessionDelegate)
        {
            if(sessionDelegate == null)
            {
                throw new ArgumentNullException(nameof(sessionDelegate));
            }

            var sessionConfig = NSUrlSessionConfiguration.DefaultSessionConfiguration;
            sessionConfig.HttpShouldSetCookies = true;
            sessionConfig.HttpCookieStorage = NSHttpCookieStorage.SharedStorage;
            urlSession = NSUrlSession.FromConfiguration(sessionConfig, sessionDelegate, new NSOperationQueue());
        }

        public NSUrlSessionDownloadTask CreateDownloadTask(NSUrlRequest request)
           => urlSession.CreateDownloadTask(request);

        public NSUrlSessionDataTask CreateDataTask(NSUrlRequest request, NSUrlSessionResponse completionHandler) 
            => urlSession.CreateDataTask(request, completionHandler);

        public void Dispose()
        {
            urlSession?.Dispose();
        }
    }
}
