/*
 * View type registered for the NIB; it adds no behaviour beyond NSView.
 */
using System;

using Foundation;
using AppKit;

using Xamarin.MacDev;

namespace MacInstaller
{
	[Register ("ProductDetails")]
	public class ProductDetails : NSView
	{
		public ProductDetails (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ProductDetails (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}
	}
}
