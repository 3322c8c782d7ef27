using Foundation;

namespace MacInstaller
{
	partial class MainWindow
	{
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
