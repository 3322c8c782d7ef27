/*
 * Loads an image by name for the Mac UI. It tries the named image first and then files in the main
 * bundle. It always returns a MacNativeImageResource, whose image is null when nothing was found.
 */
using System;
using System.IO;
using AppKit;
using Foundation;

namespace Xamarin.Web.Installer
{
	public class MacImageResourceProvider : IImageResourceProvider
	{
		static readonly string[] extensionsToTry = new string[] { ".png", ".jpg" };

		public MacImageResourceProvider ()
		{
		}

		public IImageResource Load (string name)
		{
			if (String.IsNullOrEmpty (name))
				return new MacNativeImageResource (null);

			NSImage image = null;

			try {
				image = NSImage.ImageNamed (name);
			} catch {
				// ignore
			}

			if (image == null) {
				string extension = Path.GetExtension (name);
				NSBundle mainBundle = NSBundle.MainBundle;
				if (mainBundle == null)
					return new MacNativeImageResource (null);

				// A name with an extension is looked up as given; a bare name such as "logo" tries
				// "logo.png" and then "logo.jpg".
				if (!String.IsNullOrEmpty (extension)) {
					image = TryLoadImageFromBundle (mainBundle, name, null);
				} else {
					foreach (string ext in extensionsToTry) {
						image = TryLoadImageFromBundle (mainBundle, name, ext);
						if (image != null)
							break;
					}
				}
			}

			return new MacNativeImageResource (image);
		}

		NSImage TryLoadImageFromBundle (NSBundle bundle, string name, string extension)
		{
			if (!bundle.IsLoaded)
				bundle.Load ();

			string rname;

			if (!String.IsNullOrEmpty (extension)) {
				rname = name + extension;
			} else {
				rname = name;
			}

			// Looks in the bundle's "art" resource folder first, then in the bundle's image
			// resource lookup; a path that does not exist on disk counts as not found.
			string path = bundle.PathForResource (rname, null, "art");
			if (path == null || !File.Exists (path))
				path = bundle.PathForImageResource (rname);

			if (path == null || !File.Exists (path))
				return null;

			return new NSImage (path);
		}
	}
}
