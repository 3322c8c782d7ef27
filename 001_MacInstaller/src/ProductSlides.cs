/*
 * Container view for the rotating slides; slide controllers reach its Controller through their
 * superview to pause or resume rotation.
 */
using System;

using Foundation;
using AppKit;

namespace MacInstaller
{
	[Register ("ProductSlides")]
	public class ProductSlides : NSView
	{
		public ProductSlides (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ProductSlides (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public ProductSlidesController Controller { get; set; }

		void Initialize ()
		{
		}
	}
}
