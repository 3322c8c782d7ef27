// Stand-in of the macOS WebKit framework (plain replacement, renders nothing): a web view showing the loaded HTML as plain text.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using AppKit;
using Foundation;

namespace WebKit
{
	public class WebFrame : NSObject
	{
		readonly WebView view;

		internal WebFrame (WebView view) { this.view = view; }

		public WebView WebView => view;

		public void LoadHtmlString (string htmlString, NSUrl baseUrl) => view.Load (htmlString ?? "");
	}

	// Decides what a click on a link does; the defaults let every navigation load.
	public class WebPolicyDelegate : NSObject
	{
		public virtual void DecidePolicyForNavigation (WebView webView, NSDictionary actionInformation, NSUrlRequest request, WebFrame frame, NSObject decisionToken)
			=> WebView.DecideUse (decisionToken);

		public virtual void DecidePolicyForNewWindow (WebView webView, NSDictionary actionInformation, NSUrlRequest request, string newFrameName, NSObject decisionToken)
			=> WebView.DecideUse (decisionToken);
	}

	public class WebNavigationPolicyEventArgs : EventArgs
	{
	}

	public class WebNewWindowPolicyEventArgs : EventArgs
	{
	}

	public class WebMimeTypePolicyEventArgs : EventArgs
	{
	}

	// The HTML is reduced to its text (block elements end lines, list items start with a bullet);
	// `click <link text>` follows a link through the policy delegate.
	public class WebView : NSView
	{
		string [] text = new string [0];
		readonly List<(string text, string href)> links = new List<(string, string)> ();

		public WebView () { MainFrame = new WebFrame (this); }
		public WebView (IntPtr handle) : base (handle) { MainFrame = new WebFrame (this); }
		public WebView (NSCoder coder) : base (coder) { MainFrame = new WebFrame (this); }

		public WebFrame MainFrame { get; }
		public WebPolicyDelegate PolicyDelegate { get; set; }
		public string ApplicationNameForUserAgent { get; set; }
		public bool ContinuousSpellCheckingEnabled { get; set; }
		public bool ShouldCloseWithWindow { get; set; }

		// A decision token answers one navigation: "use" would load the page, "ignore" keeps the current one.
		sealed class DecisionToken : NSObject
		{
			public bool? Use;
		}

		public static void DecideUse (NSObject decisionToken)
		{
			if (decisionToken is DecisionToken token)
				token.Use = true;
		}

		public static void DecideIgnore (NSObject decisionToken)
		{
			if (decisionToken is DecisionToken token)
				token.Use = false;
		}

		internal void Load (string html)
		{
			links.Clear ();
			text = ToText (html, links);
			Changed ();
		}

		// The link whose text is `name`, or null.
		internal string LinkNamed (string name)
		{
			foreach (var link in links)
				if (link.text == name)
					return link.href;
			return null;
		}

		// As a click on the link: the policy delegate decides; nothing else is loaded here.
		internal void FollowLink (string href)
		{
			var token = new DecisionToken ();
			var request = new NSUrlRequest (new NSUrl (href));
			if (PolicyDelegate != null)
				PolicyDelegate.DecidePolicyForNavigation (this, new NSDictionary (), request, MainFrame, token);
		}

		internal override void Render (List<string> lines) => lines.AddRange (text);

		static readonly RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

		internal static string [] ToText (string html, List<(string text, string href)> links)
		{
			html = Regex.Replace (html, @"<(head|script|style)\b.*?</\1\s*>", "", Options);
			html = Regex.Replace (html, @"<!--.*?-->", "", Options);
			foreach (Match m in Regex.Matches (html, @"<a\s[^>]*href\s*=\s*[""']([^""']*)[""'][^>]*>(.*?)</a\s*>", Options))
				links.Add ((Collapse (WebUtility.HtmlDecode (Regex.Replace (m.Groups [2].Value, "<[^>]*>", ""))), WebUtility.HtmlDecode (m.Groups [1].Value)));
			html = Regex.Replace (html, @"<li\b[^>]*>", "\n• ", Options);
			html = Regex.Replace (html, @"<br\s*/?>|</?(p|div|h[1-6]|ul|ol|li|tr|table|pre|blockquote|title|body|html)\b[^>]*>", "\n", Options);
			html = Regex.Replace (html, "<[^>]*>", "");
			var lines = new List<string> ();
			foreach (var line in WebUtility.HtmlDecode (html).Split ('\n')) {
				var l = Collapse (line);
				if (l.Length > 0)
					lines.Add (l);
			}
			return lines.ToArray ();
		}

		static string Collapse (string s) => Regex.Replace (s, @"\s+", " ").Trim ();
	}
}
