/*
 * Load returns the image resource registered under the given name.
 */
namespace Xamarin.Web.Installer
{
	public interface IImageResourceProvider
	{
		IImageResource Load (string name);
	}
}
