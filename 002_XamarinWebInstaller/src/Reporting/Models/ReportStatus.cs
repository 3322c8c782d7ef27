/*
 * Report statuses; Unknown is the only member and the default.
 */
namespace Xamarin.Web.Installer.Reporting.Models
{
	public enum ReportStatus
	{
		Unknown
	}
}
