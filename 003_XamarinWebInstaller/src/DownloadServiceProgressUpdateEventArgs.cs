/*
 * Carries one download progress report: byte totals, speed, current item and URL, and flags
 * marking the start and end events; all setters except End and Operation are internal.
 */
using System;

namespace Xamarin.Web.Installer
{
	public class DownloadServiceProgressUpdateEventArgs : EventArgs
	{
		public DownloadServiceProgressUpdateEventArgs ()
		{
		}

		public ulong TotalToDownload { get; internal set; }
		public ulong Downloaded { get; internal set; }
		public ulong Speed { get; internal set; }
		public DownloadServiceWorkItem Item { get; internal set; }
		public string Url { get; internal set; }
		public ulong UrlDownloadSize { get; internal set; }
		public bool Start { get; internal set; }
		public bool End { get; set; }
		public DownloadServiceOperationKind Operation { get; set; }
	}
}
