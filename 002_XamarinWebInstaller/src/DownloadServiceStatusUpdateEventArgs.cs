/*
 * Carries an error and a message for download status updates.
 */
using System;

namespace Xamarin.Web.Installer
{
	public class DownloadServiceStatusUpdateEventArgs : EventArgs
	{
		public Exception Exception { get; internal set; }

		public string Message { get; internal set; }
	}
}
