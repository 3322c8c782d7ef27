/*
 * Exposes one image, typed by the generic parameter T.
 */
namespace Xamarin.Web.Installer
{
	public interface INativeImageResource <T>
	{
		T Image { get; }
	}
}
