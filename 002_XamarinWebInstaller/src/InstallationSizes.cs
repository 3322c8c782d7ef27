/*
 * Parses a sizes XML document into overall totals and per-component size entries, then looks up
 * sizes by name or address. FillFromXML reads three total attributes from the root and passes each
 * url element to ProcessUrl. ProcessUrl compiles that element's name and address patterns and
 * stores both against one shared size pair. GetSizes returns the sizes of the first stored
 * pattern, in insertion order, that matches the query. Parse errors are logged, and whatever was
 * read before the error is kept.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer
{
	public class InstallationSizes
	{
		sealed class ItemSizes
		{
			public long Download;
			public long Install;
		};

		/// <summary>
		/// Each url element adds two tuples, name pattern first and then address pattern, sharing
		/// one ItemSizes, so either kind of string finds the same sizes.
		/// </summary>
		List <Tuple <Regex, ItemSizes>> entries;

		public long FullDownloadSize { get; private set; }
		public long FullInstallSize { get; private set; }
		public long TotalDiskSize { get; private set; }

		public bool HasComponents {
			get { return entries != null && entries.Count > 0; }
		}

		public bool GetSizes (string itemName, out long downloadSize, out long installSize)
		{
			// -1 means unknown and is what callers get when nothing matches.
			downloadSize = -1;
			installSize = -1;

			string name = (itemName ?? String.Empty).Trim ();
			if (!HasComponents || String.IsNullOrEmpty (name))
				return false;

			foreach (var entry in entries) {
				if (entry == null || entry.Item1 == null || entry.Item2 == null)
					continue;

				try {
					if (entry.Item1.IsMatch (name)) {
						downloadSize = entry.Item2.Download;
						installSize = entry.Item2.Install;
						return true;
					}
				} catch {}
			}

			return false;
		}

		internal void FillFromXML (string xml)
		{
			if (String.IsNullOrEmpty (xml))
				return;
			
			try {
				var doc = new XmlDocument ();
				doc.XmlResolver = null;
				doc.LoadXml (xml);

				var root = doc.DocumentElement;
				// The root must be named exactly "sizes"; otherwise the totals and entries stay
				// unchanged.
				if (root.Name != "sizes")
					return;

				long val;
				// Each total is -1 when GetAttributeValue reports no value.
				if (root.GetAttributeValue ("fullDownloadSize", out val))
					FullDownloadSize = val;
				else
					FullDownloadSize = -1;

				if (root.GetAttributeValue ("fullInstallSize", out val))
					FullInstallSize = val;
				else
					FullInstallSize = -1;

				if (root.GetAttributeValue ("totalDiskSize", out val))
					TotalDiskSize = val;
				else
					TotalDiskSize = -1;

				XmlNodeList urls = root.SelectNodes ("url");
				if (urls == null || urls.Count == 0)
					return;

				foreach (XmlNode node in urls) {
					var url = node as XmlElement;
					if (url == null)
						continue;

					ProcessUrl (url);
				}
			} catch (Exception ex) {
				Log.Warning ("Failed to import payload sizes. Size calculations will not be performed.");
				Log.Info ("Exception was: {0} ({1})", ex.GetType (), ex.Message);
			}
		}

		Regex GetRegex (string expression)
		{
			string rx = (expression ?? String.Empty).Trim ();

			if (String.IsNullOrEmpty (rx))
				return null;

			const RegexOptions options = RegexOptions.Compiled;
			try {
				return new Regex (rx, options);
			} catch (Exception) {
				Log.Info ("Failed to compile regex '{0}' for size matching", expression);
				return null;
			}
		}

		void ProcessUrl (XmlElement url)
		{
			string name;
			if (!url.GetAttributeValue ("name", out name))
				name = null;

			string address;
			if (!url.GetAttributeValue ("address", out address))
				address = null;

			// Both patterns are required: GetRegex returns null for a missing one, so a url
			// element that has only a name is dropped.
			if (String.IsNullOrEmpty (name) && String.IsNullOrEmpty (address))
				return;

			Regex rxName = GetRegex (name);
			if (rxName == null)
				return;

			Regex rxAddress = GetRegex (address);
			if (rxAddress == null)
				return;

			long installSize, downloadSize;
			// A missing size attribute is stored as -1, the same value GetSizes uses for unknown.
			if (!url.GetAttributeValue ("downloadSize", out downloadSize))
				downloadSize = -1;
			
			if (!url.GetAttributeValue ("installSize", out installSize))
				installSize = -1;

			var sizes = new ItemSizes {
				Download = downloadSize,
				Install = installSize,
			};

			if (entries == null)
				entries = new List <Tuple <Regex, ItemSizes>> ();

			entries.Add (new Tuple <Regex, ItemSizes> (rxName, sizes));
			entries.Add (new Tuple <Regex, ItemSizes> (rxAddress, sizes));
		}
	}
}
