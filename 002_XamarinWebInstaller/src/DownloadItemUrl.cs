/*
 * Holds where to download a file from and where to put it, along with request headers and cookies.
 * Each setter trims its value and applies a default when the result is empty.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.Web.Installer
{
	public class DownloadItemUrl
	{
		private string url = null;
		private string drive = null;
		private string destinationFile = null;

		public string Url {
			get {
				return url;
			}
			set {
				url = TrimWithDefault (value, null);
			}
		}

		public string DestinationDrive {
			get {
				return drive;
			}
			set {
				// An empty or whitespace drive becomes "C:", while the URL and the file name fall
				// back to null.
				drive = TrimWithDefault (value, "C:");
			}
		}

		public string DestinationFileName {
			get {
				return destinationFile;
			}
			set {
				destinationFile = TrimWithDefault (value, null);
			}
		}

		public List<WebNameValueItem> Headers { get; set;}
		public List<WebNameValueItem> Cookies { get; set;}

		/// <summary>
		/// Null is treated as empty before trimming, so "  x.zip " becomes "x.zip", and null or "
		/// " returns defval.
		/// </summary>
		private string TrimWithDefault (string s, string defval)
		{
			string r = (s ?? string.Empty).Trim ();
			if (string.IsNullOrEmpty (r)) {
				return defval;
			}
			return r;
		}
	}
}
