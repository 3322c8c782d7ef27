/*
 * Holds only the ReportStatus value of a report response.
 */
namespace Xamarin.Web.Installer.Reporting.Models
{
    public class ReportResponse
    {
        public ReportStatus Status { get; set; }
    }
}
