/*
 * Marker interface with no members; implementing it adds no obligations.
 */
namespace Xamarin.Web.Installer
{
	public interface IDownloader
	{
	}
}
