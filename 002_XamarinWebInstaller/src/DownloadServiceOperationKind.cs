/*
 * Four download service operation kinds; Starting is the zero default.
 */
namespace Xamarin.Web.Installer
{
	public enum DownloadServiceOperationKind
	{
		Starting,
		Download,
		Downloading,
		Verifying
	}
}
