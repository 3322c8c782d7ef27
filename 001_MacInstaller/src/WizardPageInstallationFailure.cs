/*
 * Defines the failure page view and its controller, which loads from the
 * WizardPageInstallationFailure nib in the main bundle. Once the nib loads, the controller fills
 * in the localized button and message text. It turns on quitting when it is added to its owner and
 * lets the user open the installation log. When the user continues, the application ends.
 */
using Foundation;
using AppKit;
using Xamarin.Web.Installer;

using Constants = Xamarin.Web.Installer.Constants;

namespace MacInstaller
{
	[Register ("WizardPageInstallationFailure")]
	public class WizardPageInstallationFailure : WizardPageBase
	{
		public WizardPageInstallationFailure (System.IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		[Export("initWithCoder:")]
		public WizardPageInstallationFailure (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}

		void ReleaseDesignerOutlets ()
		{
		}
	}

	[Register ("WizardPageInstallationFailureController")]
	public class WizardPageInstallationFailureController : WizardPageBaseController
	{
		static readonly string title = Mono.Unix.Catalog.GetString ("Installation failure");

		public WizardPageInstallationFailureController (System.IntPtr handle) : base (handle)
		{
			Initialize ();
		}
				
		[Export("initWithCoder:")]
		public WizardPageInstallationFailureController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public WizardPageInstallationFailureController () : base ("WizardPageInstallationFailure", NSBundle.MainBundle)
		{
			Initialize ();
		}

		[Outlet]
		AppKit.NSTextField FailureInfo { get; set; }

		[Outlet]
		AppKit.NSButton OpenLogButton { get; set; }
		
		void ReleaseDesignerOutlets ()
		{
			if (FailureInfo != null) {
				FailureInfo.Dispose ();
				FailureInfo = null;
			}

			if (OpenLogButton != null) {
				OpenLogButton.Dispose ();
				OpenLogButton = null;
			}
		}
		
		
		public new WizardPageInstallationFailure View {
			get {
				return (WizardPageInstallationFailure)base.View;
			}
		}
		
		void Initialize ()
		{
			// This is set before base initialization, which receives null for the bullet text that
			// the interactions page supplies.
			OutOfSequence = true;
			base.Initialize (WizardPages.InstallationFailure, null, title);
		}
	
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			// Outlets are connected by now, so the localized strings are assigned here rather than
			// in the constructors.
			OpenLogButton.Title = Mono.Unix.Catalog.GetString ("Open Installation Log");
			FailureInfo.StringValue = Mono.Unix.Catalog.GetString (
				"Something went wrong with the installation of one or more components. Please consult the " +
				"installation log by clicking the Open Installation Log button below for any hints as " +
				"to what might be the reasons for failure.\u2028\n" +
				"If the log does not explain the reasons or if you don't know how to fix them, please report " +
				"this in the vendor's bug tracking system at http://bugtracker.example/ and make sure " +
				"to attach the installation log."
			);
		}

		public override void AddedToOwner (MainWindowController owner)
		{
			// A null owner is ignored, and quitting is left as it was.
			if (owner != null) {
				owner.EnableQuit ();
			}
		}

		public override WizardPages SelectNextPage ()
		{
			// Termination is requested first, and the page returned is this same failure page.
			NSRunningApplication.CurrentApplication.Terminate ();
			return WizardPages.InstallationFailure;
		}

		[Action ("OnOpenInstallationLogClicked:")]
		void OnOpenInstallationLogClicked (NSButton sender)
		{
			// Bound to the nib's button through the action selector above.
			Utilities.OpenInstallationLog ();
		}
	}
}
