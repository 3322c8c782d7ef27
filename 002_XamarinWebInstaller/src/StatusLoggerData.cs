/*
 * Packs an installation status, plus a failure cause when there is one, into a report item that
 * becomes the logger's Data payload.
 */
using System;
using Xamarin.Web.Installer.Reporting.Models;
using Xamarin.Web.Installer.Reporting;

namespace Xamarin.Web.Installer
{
	class StatusLoggerData : ILoggerData
	{
		public Type LoggerType { get; set; }

		public int LoggerId { get; set; }

		public object Data { get; set; }

		public StatusLoggerData (InstallationStatus status, InstallationFailureCause failureCause)
		{
			var item = new ReportItem () {
				IS = status.AsString ()
			};

			// A cause of None leaves FC unset rather than recording it.
			if (failureCause != InstallationFailureCause.None) {
				item.FC = failureCause.AsString();
			}

			Data = item;
		}
	}
}
