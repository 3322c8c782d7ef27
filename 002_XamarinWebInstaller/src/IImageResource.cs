/*
 * Holds one image, exposed only as an untyped object.
 */
namespace Xamarin.Web.Installer
{
	public interface IImageResource
	{
		object ImageObject { get; }
	}
}
