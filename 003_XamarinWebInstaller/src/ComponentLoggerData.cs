/*
 * Packages a component's name, version and installed flag as a report item; an empty name throws,
 * a null version becomes empty, and the flag is stored as text.
 */
using System;
using Xamarin.Web.Installer.Reporting.Models;

namespace Xamarin.Web.Installer
{
	public class ComponentLoggerData : ILoggerData
	{
		public ComponentLoggerData (string name, string version, bool isInstalled)
		{
			if (String.IsNullOrEmpty (name))
				throw new ArgumentException ("name");

			if (version == null)
				version = String.Empty;

			Data = new ReportItem {
				CName    = name,
				CVer     = version,
				CPre     = isInstalled.ToString ()
			};
		}

		public Type LoggerType { get; set; }

		public int LoggerId { get; set; }

		public object Data { get; set; }
	}
}
