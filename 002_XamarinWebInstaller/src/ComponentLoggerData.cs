/*
 * Pairs a logger type and id with a report item that names a component, its version, and whether
 * it is installed.
 */
using System;

namespace Xamarin.Web.Installer
{
	public class ComponentLoggerData : ILoggerData
	{
		/// <summary>
		/// Implements <see cref="BaseLogger"/> for logging.
		/// </summary>
		public Type LoggerType{ get; set; }
		/// <summary>
		/// Logger custom ID. ID is defined directly in the logger created.
		/// </summary>
		public int LoggerId{ get; set; }

		public object Data { get; set; }

		public ComponentLoggerData (string name, string version, bool isInstalled)
		{
			// An empty name is rejected, a null version becomes empty, and isInstalled is stored
			// as the text "True" or "False".
			if (string.IsNullOrEmpty (name)) {
				throw new ArgumentException ("name");
			}
			if (version == null) {
				version = string.Empty;
			}
			Data = new Xamarin.Web.Installer.Reporting.Models.ReportItem {
				CName = name,
				CVer = version,
				CPre = isInstalled.ToString (),
			};
		}
	}
}
