/*
 * Installation statuses; InvalidStatus holds the zero default value.
 */
namespace Xamarin.Web.Installer.Reporting
{
	public enum InstallationStatus
	{
		InvalidStatus,
		InProgress,
		Successful,
		PartialSuccess,
		AlreadyInstalled,
		Completed,
		Failed,
		AbortedByUser,
		UnhandledException
	}
}
