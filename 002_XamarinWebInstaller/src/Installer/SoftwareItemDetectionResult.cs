/*
 * Detection outcomes for a software item; Unknown is the zero default.
 */
namespace Xamarin.Web.Installer.Installer
{
	public enum SoftwareItemDetectionResult
	{
		Unknown,
		InProgress,
		Present,
		Missing,
		Notice,
		Failed
	}
}
