/*
 * Localization helpers: GetString and GetPluralString forward to Mono.Unix.Catalog, which picks
 * the singular or plural form from n. MacLinkString splits an angle-bracketed string into display
 * text and an optional link.
 */
using System;
using System.Threading;

using Mono.Unix;

namespace Xamarin.Web.Installer
{
	internal class MacLinkString {
		const char pipeChar = '|';
		const char atChar = '@';
		const char hashChar = '#';
		public string Original { get; set; }
		public string Display { get; set; }
		public Foundation.NSUrl Link { get; set; }

		/// <summary>
		/// Example: "&lt;target|Label&gt;" trims to "target|Label", giving Display "Label" and a
		/// Link built from "target"; "&lt;Label&gt;" gives Display "Label" and a null Link.
		/// </summary>
		public MacLinkString(string orig)
		{
			Original = orig;
			var parts = orig.Trim (TrimWrapper).Split (pipeChar);
			Display = (parts.Length > 1) ? parts [1].Trim () : parts [0].Trim ();
			Link = (parts.Length > 1) ? Foundation.NSUrl.FromString (parts [0].Trim ()) : null;
		}

		static char[] TrimWrapper = { '<', '>' };
	}

	public static class GettextHelper
	{
		static Thread mainThread = Thread.CurrentThread;

		public static string GetString (string s)
		{
			return Catalog.GetString (s);
		}

		public static string GetPluralString (string s, string p, int n)
		{
			return Catalog.GetPluralString (s, p, n);
		}
	}
}
