using Foundation;

namespace MacInstaller
{
	[Register ("WizardPageNoXCode")]
	partial class WizardPageNoXCode
	{
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
