/*
 * Seven error locations an error can be attributed to; Other is zero.
 */
namespace Xamarin.Web.Installer
{
	public enum ErrorLocation
	{
		Other,
		TasksManager,
		DownloadService,
		Installer,
		Installation,
		Retryable,
		Permanent
	}
}
