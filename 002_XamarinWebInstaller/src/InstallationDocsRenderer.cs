/*
 * Renders the manual installation instructions of software items as one HTML page. Each item gets
 * a heading and its ManualInstructions from the manifest; an item without instructions gets links
 * to its downloads. Inside the instructions, <if condition="x"> keeps its content only when the
 * item sets that doc condition, <var name="x"/> writes the item's doc variable, <run name="x">
 * links to the item's doc executable (run://path?arg&arg) and <fileopen path="p"> links to a folder
 * to reveal (fileopen://p); other elements are copied as HTML. Every link written is remembered,
 * and IsKnownUrl answers whether a URL is one of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using Xamarin.Web.Installer.Installer;

namespace Xamarin.Web.Installer
{
	public class InstallationDocsRenderer
	{
		readonly HashSet<string> knownUrls = new HashSet<string> (StringComparer.Ordinal);

		public void Render (IList<ISoftwareItem> items, TextWriter writer, string title)
		{
			title = WebUtility.HtmlEncode (title ?? "Manual installation instructions");
			writer.WriteLine ($"<html>\n<head><title>{title}</title></head>\n<body>");
			foreach (ISoftwareItem item in items) {
				writer.WriteLine ($"<h2>{WebUtility.HtmlEncode (item.Name)} {WebUtility.HtmlEncode (item.VersionFull)}</h2>");
				if (item.ManualInstructionsRoot != null && item.ManualInstructionsRoot.Count > 0) {
					foreach (XmlNode root in item.ManualInstructionsRoot)
						RenderChildren (item, root, writer);
					continue;
				}

				foreach (string url in item.AllDownloadURLs ?? new List<string> ())
					writer.WriteLine ($"<p>{Link (url, url)}</p>");
			}
			writer.WriteLine ("</body>\n</html>");
		}

		public bool IsKnownUrl (string url) => url != null && knownUrls.Contains (url);

		void RenderChildren (ISoftwareItem item, XmlNode node, TextWriter writer)
		{
			foreach (XmlNode child in node.ChildNodes)
				RenderNode (item, child, writer);
		}

		void RenderNode (ISoftwareItem item, XmlNode node, TextWriter writer)
		{
			if (!(node is XmlElement element)) {
				if (node is XmlText || node is XmlCDataSection || node is XmlWhitespace)
					writer.Write (WebUtility.HtmlEncode (node.Value));
				return;
			}

			switch (element.Name) {
			case "if":
				if (item.IsDocConditionSet (element.GetAttribute ("condition")))
					RenderChildren (item, element, writer);
				break;
			case "var":
				writer.Write (WebUtility.HtmlEncode (item.GetDocVariableValue (element.GetAttribute ("name"))));
				break;
			case "run":
				DocExecutable exe = item.GetDocExecutable (element.GetAttribute ("name"));
				if (exe == null || string.IsNullOrEmpty (exe.Path)) {
					RenderChildren (item, element, writer);
					break;
				}
				string query = exe.Arguments == null || exe.Arguments.Count == 0 ? string.Empty : "?" + string.Join ("&", exe.Arguments.Select (Uri.EscapeDataString));
				writer.Write (Link ("run://" + exe.Path + query, element.InnerText));
				break;
			case "fileopen":
				writer.Write (Link ("fileopen://" + element.GetAttribute ("path"), element.InnerText));
				break;
			case "a":
				writer.Write (Link (element.GetAttribute ("href"), element.InnerText));
				break;
			default:
				writer.Write ($"<{element.Name}>");
				RenderChildren (item, element, writer);
				writer.Write ($"</{element.Name}>");
				break;
			}
		}

		string Link (string url, string text)
		{
			knownUrls.Add (url);
			return $"<a href=\"{WebUtility.HtmlEncode (url)}\">{WebUtility.HtmlEncode (text)}</a>";
		}
	}
}
