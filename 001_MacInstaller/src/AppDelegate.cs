/*
 * Prepares the installer before its first window: the exception view for fatal errors, the
 * manifest and Android repository addresses from the app config (empty keeps the built-in ones), the configuration and
 * log files, the PATH, the interaction views; then shows the main window. Quitting asks first
 * while ConfirmExit is set (the installation page sets it while it installs), and the last
 * window closing quits.
 */
using System;
using System.Configuration;
using AppKit;
using Foundation;
using Mono.Unix;
using Xamarin.Web.Installer.Installer;

namespace MacInstaller
{
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		MainWindowController mainWindowController;

		public static AppDelegate Instance { get; private set; }

		public bool ConfirmExit { get; set; }

		public AppDelegate ()
		{
			Instance = this;
		}

		public override void DidFinishLaunching (NSNotification notification)
		{
			Utilities.InitializeUI (ex => new ExceptionViewController (ex));
			string manifestUrl = ConfigurationManager.AppSettings ["ManifestUrl"];
			if (!string.IsNullOrEmpty (manifestUrl))
				Utilities.ForcedManifestUrl = manifestUrl;
			string androidRepositoryUrl = ConfigurationManager.AppSettings ["AndroidRepositoryUrl"];
			if (!string.IsNullOrEmpty (androidRepositoryUrl)) {
				Utilities.UseTestXamarinAndroidSDKManifest = true;
				Utilities.TestXamarinAndroidSDKManifestURL = androidRepositoryUrl;
			}
			Utilities.InitializeInstaller ();
			Utilities.AppendMissingPathsToPATH ();

			Platform.GetInteractionUI = state => state is AndroidSoftwareItem.AndroidSelectSdkInteraction
				? new InteractionUI { Control = new AndroidSdkSelectionInteractionController (state), Title = Catalog.GetString ("Android SDK Location") }
				: null;
			Platform.Init ();

			mainWindowController = new MainWindowController ();
			mainWindowController.Window.MakeKeyAndOrderFront (this);
		}

		public override bool ApplicationShouldTerminateAfterLastWindowClosed (NSApplication sender)
		{
			return true;
		}

		public override NSApplicationTerminateReply ApplicationShouldTerminate (NSApplication sender)
		{
			if (!ConfirmExit)
				return NSApplicationTerminateReply.Now;

			bool quit = Utilities.QuestionUser (NSAlertStyle.Warning,
				Catalog.GetString ("Are you sure you want to quit?"),
				Catalog.GetString ("The installation is not finished."),
				Catalog.GetString ("Continue"),
				Catalog.GetString ("Quit"));
			return quit ? NSApplicationTerminateReply.Now : NSApplicationTerminateReply.Cancel;
		}

		public override void WillTerminate (NSNotification notification)
		{
			Utilities.ShutdownInstaller ();
		}
	}
}
