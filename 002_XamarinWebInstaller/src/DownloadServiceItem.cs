/*
 * Ties a URL session task to a wait handle, a captured exception and the target file. Dispose
 * releases only the session task, and only if it is set.
 */
using Foundation;

using System;
using System.IO;
using System.Threading;

namespace Xamarin.Web.Installer
{
	public sealed class DownloadServiceItem : IDisposable
	{
		public NSUrlSessionTask SessionTask { get; set; }
		public AutoResetEvent AutoresetEvent { get; set; }
		public Exception Exception { get; set; }
		public FileInfo FileInfo { get; set; }

		public void Dispose ()
		{
			SessionTask?.Dispose ();
		}
	}
}
