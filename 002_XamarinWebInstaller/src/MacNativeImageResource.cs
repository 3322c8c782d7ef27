/*
 * Wraps an NSImage, which may be null, and exposes it both as NSImage and as a plain object.
 */
using AppKit;

namespace Xamarin.Web.Installer
{
	public class MacNativeImageResource : INativeImageResource <NSImage>, IImageResource
	{
		NSImage image;

		public MacNativeImageResource (NSImage image)
		{
			this.image = image;
		}

		public object ImageObject {
			get { return this.image; }
		}

		public NSImage Image {
			get { return this.image; }
		}
	}
}
