/*
 * Builds an HTML page of manual install steps for the components that still need installing and
 * shows it in a WebKit view, in a window with Open Log and Done buttons. A constructor sets the
 * intro text, Initialize renders the HTML into htmlText through an InstallationDocsRenderer, and
 * AwakeFromNib pushes both into the loaded views. The nested policy delegate handles each link
 * click. URLs the renderer does not recognise are ignored, "run" links launch a local executable,
 * and "fileopen" links reveal a path in Finder. Http, https or ftp links open in the default
 * browser. The renderer is shared between the controller and the delegate, and when rendering
 * failed it is null, so every link except "about" ones is ignored.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Installer.Common;
using System.Text;
using System.Collections.Concurrent;

using Foundation;
using AppKit;
using Xamarin.Web.Installer;
using static Xamarin.Web.Installer.Constants;
using CoreGraphics;
using Xamarin.Web.Installer.Installer;
using Mono.Unix;

namespace MacInstaller {
	[Register ("ManualInstallationWindowController")]
	public class ManualInstallationWindowController : NSWindowController {

		/// <summary>
		/// Set by Initialize. It stays empty when there are no software items and null when
		/// rendering throws, and both cases make AwakeFromNib show the fallback page.
		/// </summary>
		string htmlText;
		/// <summary>
		/// Set only by the bool constructor; while it is null or empty the intro label keeps its
		/// nib text.
		/// </summary>
		string introText;
		/// <summary>
		/// Also read by the policy delegate through IsKnownUrl. It is cleared to null when
		/// rendering fails.
		/// </summary>
		InstallationDocsRenderer docRenderer;

		#region Constructors

		public ManualInstallationWindowController (IntPtr handle) : base (handle) {
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ManualInstallationWindowController (NSCoder coder) : base (coder) {
			Initialize ();
		}

		/// <summary>
		/// With error true the intro gets an extra first line, so it reads "An error has occurred."
		/// followed by a newline and then the steps sentence.
		/// </summary>
		public ManualInstallationWindowController (bool error) 
			: base("ManualInstallationWindow")
		{
			var sb = new StringBuilder ();
			if (error) {
				sb.AppendLine (Catalog.GetString ("An error has occurred."));
			}
			sb.Append (Catalog.GetString ("Please follow the steps outlined below in order to install the missing software."));
			introText = sb.ToString ();
			Initialize ();
		}

		#endregion

		#region Properties

		[Outlet]
		NSButton DoneButton { get; set; }

		[Outlet]
		WebKit.WebView InstructionsView { get; set; }

		[Outlet]
		NSTextField IntroLabel { get; set; }

		[Outlet]
		NSButton OpenLogButton { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (InstructionsView != null) {
				InstructionsView.Dispose ();
				InstructionsView = null;
			}
			if (DoneButton != null) {
				DoneButton.Dispose ();
				DoneButton = null;
			}
			if (IntroLabel != null) {
				IntroLabel.Dispose ();
				IntroLabel = null;
			}
			if (OpenLogButton != null) {
				OpenLogButton.Dispose ();
				OpenLogButton = null;
			}
		}

		//strongly typed window accessor
		public new ManualInstallationWindow Window {
			get {
				return (ManualInstallationWindow)base.Window;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Each constructor calls this, so the HTML is ready before the nib views are connected and
		/// AwakeFromNib reads it.
		/// </summary>
		void Initialize ()
		{
			try {
				docRenderer = new InstallationDocsRenderer ();
				var writer = new StringWriter ();
				if (InstallationState.Instance.SoftwareItems != null) {
					// Before detection completes, every non-null item is documented; after that,
					// only items flagged NeedsInstall are.
					bool needAllItems = !InstallationState.Instance.DetectionComplete;
					var components = from s in InstallationState.Instance.SoftwareItems.Values
									 where s != null && (needAllItems || s.NeedsInstall)
									 select s;

					docRenderer.Render (components.ToList (), writer, null);
				}
			
				htmlText = writer.ToString ();
			} catch (Exception ex) {
				// On any failure the HTML stays null and the renderer is dropped, which also makes
				// the delegate ignore all non-about links.
				Log.Exception ("Doc render failed", ex);
				Log.Info (String.Format ("Please file a bug: {0}", FWLink.BugReport));
				docRenderer = null;
			}
		}

		#endregion

		#region Overrides

		/// <summary>
		/// Outlets are connected only from this point, so labels, handlers and the web view are
		/// configured here rather than in a constructor.
		/// </summary>
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			// An empty intro leaves the label text from the nib in place.
			if (!string.IsNullOrEmpty (introText)) {
				IntroLabel.StringValue = introText;
			}
			OpenLogButton.Title = Catalog.GetString ("Open Log");
			DoneButton.Title = Catalog.GetString ("Done");
			Window.Title = string.Format (Catalog.GetString ("{0} - Manual Installation Instructions"), Utilities.ProductName);

			OpenLogButton.Activated += delegate {
				Utilities.OpenInstallationLog ();
			};
			DoneButton.Activated += delegate {
				Window.Close ();
			};

			//HACK: configure the browser. There's a MonoMac bug where these can't be set in the attributed window
			InstructionsView.ApplicationNameForUserAgent = string.Format ("{0} Installer", "Visual Studio for Mac");
			InstructionsView.ContinuousSpellCheckingEnabled = false;
			// Set before any HTML is loaded so that every navigation in the view goes through the
			// delegate.
			InstructionsView.PolicyDelegate = new BrowserPolicyDelegate (this);
			InstructionsView.ShouldCloseWithWindow = true;

			if (!string.IsNullOrEmpty (htmlText)) {
				InstructionsView.MainFrame.LoadHtmlString (htmlText, null);
			} else {
				InstructionsView.MainFrame.LoadHtmlString (@"
<html>
<head><title>Manual installation instructions not available</title></head>
<body>
<p>We apologize but manual installation instructions cannot be generated at this point.</p>
</body>
", null);
			}
		}

		#endregion

		void HandleDecidePolicyForMimeType (object sender, WebKit.WebMimeTypePolicyEventArgs e)
		{
		}

		void HandleDecidePolicyForNewWindow (object sender, WebKit.WebNewWindowPolicyEventArgs e)
		{
		}
		
		void HandleDecidePolicyForNavigation (object sender, WebKit.WebNavigationPolicyEventArgs e)
		{
		}

		class BrowserPolicyDelegate: WebKit.WebPolicyDelegate {
			ManualInstallationWindowController owner;
			static readonly HashSet<string> downloadableSchemas = new HashSet<string> (StringComparer.OrdinalIgnoreCase) {
				"http", "https", "ftp"
			};

			public BrowserPolicyDelegate (ManualInstallationWindowController owner)
			{
				if (owner == null)
					throw new ArgumentNullException ("owner");
				this.owner = owner;
			}

			/// <summary>
			/// The decision is made on the main thread, and each branch answers the token exactly
			/// once. Only about-scheme requests are allowed to load in the view.
			/// </summary>
			public override void DecidePolicyForNavigation (WebKit.WebView webView, NSDictionary actionInformation, NSUrlRequest request, WebKit.WebFrame frame, NSObject decisionToken)
			{							
				NSApplication.SharedApplication.InvokeOnMainThread(() => {
					if (request.Url.Scheme.Contains ("about")) {
						WebKit.WebView.DecideUse (decisionToken);
						return;
					}

					// This check comes before the scheme checks, so run and fileopen actions
					// happen only for URLs the renderer reports as known.
					if (!IsKnownUrl (request.Url)) {
						WebKit.WebView.DecideIgnore (decisionToken);
						return;
					}

					if (request.Url.Scheme.StartsWith ("run", StringComparison.OrdinalIgnoreCase)) {
						RunExecutable (request.Url);
						WebKit.WebView.DecideIgnore (decisionToken);
						return;
					}

					if (request.Url.Scheme.StartsWith ("fileopen", StringComparison.OrdinalIgnoreCase)) {
						OpenInFinder (request.Url);
						WebKit.WebView.DecideIgnore (decisionToken);
						return;
					}

					// Browser links are also ignored by the web view, so the window keeps showing
					// the instructions.
					if (downloadableSchemas.Contains (request.Url.Scheme)) {
						Utilities.OpenUrlInDefaultBrowser (request.Url.ToString ());
					}

					WebKit.WebView.DecideIgnore (decisionToken);
					return;
				});
			}

			/// <summary>
			/// Requests to open a new window are always refused.
			/// </summary>
			public override void DecidePolicyForNewWindow (WebKit.WebView webView, NSDictionary actionInformation, NSUrlRequest request, string newFrameName, NSObject decisionToken)
			{
				WebKit.WebView.DecideIgnore (decisionToken);
			}

			/// <summary>
			/// The URL path names the executable, and each query variable becomes one argument, in
			/// order. Args stays null when the query has no variables.
			/// </summary>
			void RunExecutable (NSUrl url)
			{
				string filename = url.Path;
				// A missing or non-executable file only logs a warning, and nothing runs.
				if (!File.Exists (filename) || !Utilities.IsFileExecutable (filename, null, false)) {
					Log.Warning ("File {0} doesn't exist or is not executable", filename);
					return;
				}

				List<string> args = null;
				Utilities.ForEachQueryVariable (url.Query, delegate (string arg) {
					if (args == null)
						args = new List<string> ();
					args.Add (arg);
				});

				int rv;
				CommonUtilities.RunCommand (filename, out rv, true, args != null ? args.ToArray () : null);
			}

			/// <summary>
			/// Reveals a path in Finder and creates missing directories first. Query variables say
			/// whether the path is meant as a file or a directory.
			/// </summary>
			void OpenInFinder (NSUrl url)
			{
				string path = url.Path;

				bool fIsFile = File.Exists (path);
				bool fIsDir = !fIsFile && Directory.Exists (path);
				bool shouldBeDir = true;
				bool shouldBeFile = false;

				Utilities.ForEachQueryVariable (url.Query, delegate (string arg) {
					if (arg.StartsWith ("dir=", StringComparison.Ordinal)) {
						shouldBeDir &= !Utilities.QueryVariableEquals (arg, "0");
					} else if (arg.StartsWith ("file=", StringComparison.Ordinal)) {
						shouldBeFile |= Utilities.QueryVariableEquals (arg, "1");
					}
				});

				// Hints that are both true or both false fall back to treating the path as a
				// directory.
				if ((shouldBeDir && shouldBeFile) || (!shouldBeDir && !shouldBeFile)) {
					shouldBeDir = true;
					shouldBeFile = false;
				}

				string dirPath;
				// Creation is attempted only when the path exists neither as a file nor as a
				// directory.
				if (!fIsFile && !fIsDir) {
					if (shouldBeFile) {
						// For a file path, only its parent directory is created.
						dirPath = Path.GetDirectoryName (path);
					} else {
						dirPath = path;
					}

					try {
						Directory.CreateDirectory (dirPath);
					} catch (Exception ex) {
						//Something went wrong
						Log.Exception ("Failed to create directory '{0}'.", ex, dirPath);
						Log.Info ("Please create the directory manually");
					}

					string deepestFullyExistingDir = Utilities.GetDeepestExistingDir (dirPath);
					// A null result means no part of the path exists, so nothing is revealed.
					if (deepestFullyExistingDir == null) {
						Log.Warning ("Unable to reveal {0} in Finder. File or directory does not exist", path);
						return;
					}
				}

				// fIsFile reflects the state before any creation, so a path that did not exist is
				// revealed as given.
				if (fIsFile) {
					dirPath = Path.GetDirectoryName (path);
				} else {
					dirPath = path;
				}
				
				// Appends a trailing separator, so "/tmp/x" becomes "/tmp/x/".
				if (dirPath [dirPath.Length - 1] != Path.DirectorySeparatorChar)
					dirPath += Path.DirectorySeparatorChar;
						
				int returnValue;
				// open -R selects the item in a Finder window.
				CommonUtilities.RunCommand ("/usr/bin/open", out returnValue, true,
				                 "-R", dirPath, ".");
			}

			/// <summary>
			/// A URL counts as known only when the renderer exists and recognises its text.
			/// </summary>
			bool IsKnownUrl (NSUrl url)
			{
				return owner.docRenderer != null && owner.docRenderer.IsKnownUrl (url.ToString ());
			}

		}
	}
}
