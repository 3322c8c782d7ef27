/*
 * Describes one download source; the setters trim their input and turn null or blank values into a
 * default: null for the URL and file name, "C:" for the drive.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.Web.Installer
{
	public class DownloadItemUrl
	{
		string url = null;
		/// <summary>
		/// Null until assigned; the "C:" default applies only when a blank value is set.
		/// </summary>
		string drive = null;
		string destinationFile = null;

		public DownloadItemUrl ()
		{
		}

		public string Url {
			get { return url; }
			set { url = TrimWithDefault (value, null); }
		}

		public string DestinationDrive {
			get { return drive; }
			set { drive = TrimWithDefault (value, "C:"); }
		}

		public string DestinationFileName {
			get { return destinationFile; }
			set { destinationFile = TrimWithDefault (value, null); }
		}

		public List<WebNameValueItem> Headers { get; set; }
		public List<WebNameValueItem> Cookies { get; set; }

		string TrimWithDefault (string s, string defval)
		{
			string trimmed = (s ?? String.Empty).Trim ();

			if (String.IsNullOrEmpty (trimmed))
				return defval;

			return trimmed;
		}
	}
}
