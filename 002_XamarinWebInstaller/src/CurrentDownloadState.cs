/*
 * Settable record of one download in progress: its URL, a size, the operation kind, the work item
 * and the latest progress event arguments.
 */
using System;

using Xamarin.Web.Installer.Installer;

namespace Xamarin.Web.Installer
{
    public class CurrentDownloadState
    {
        public string Url { get; set; }
        public ulong CurrentDownloadSize { get; set; }
        public DownloadServiceOperationKind CurrentOperation { get; set;}

        public DownloadServiceWorkItem Item { get; set; }
        public DownloadServiceProgressUpdateEventArgs EventArgs { get; set; }
    }
}
