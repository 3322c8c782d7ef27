/*
 * Receives phase descriptions and warnings while URLs are being gathered.
 */
namespace Xamarin.Web.Installer
{
	public interface IGatherUrlsMonitor
	{
		void Phase (string description);
		void Warning (string message);
	}
}
