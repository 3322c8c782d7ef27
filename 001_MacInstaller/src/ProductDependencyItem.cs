/*
 * Row view for one optional component; its controller fills the checkbox and responds when it is
 * toggled.
 */
using System;

using Foundation;
using AppKit;
using Xamarin.MacDev;

namespace MacInstaller
{
	[Register ("ProductDependencyItem")]
	public class ProductDependencyItem : NSView
	{
		public ProductDependencyItem (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ProductDependencyItem (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}
	}
}
