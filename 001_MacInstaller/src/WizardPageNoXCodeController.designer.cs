using Foundation;

namespace MacInstaller
{
	[Register ("WizardPageNoXCodeController")]
	partial class WizardPageNoXCodeController
	{
		[Outlet]
		AppKit.NSButton GetXcodeButton { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (GetXcodeButton != null) {
				GetXcodeButton.Dispose ();
				GetXcodeButton = null;
			}
		}
	}
}
