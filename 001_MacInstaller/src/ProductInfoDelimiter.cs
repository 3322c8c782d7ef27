/*
 * Labelled divider view that only holds its controller, which sets the label and stretches the
 * line beside it.
 */
using System;

using Foundation;
using AppKit;

using Xamarin.MacDev;

namespace MacInstaller
{
	[Register ("ProductInfoDelimiter")]
	public class ProductInfoDelimiter : NSView
	{
		public ProductInfoDelimiter (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ProductInfoDelimiter (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		internal ProductInfoDelimiterController Controller { get; set; }

		void Initialize ()
		{
		}
	}
}
