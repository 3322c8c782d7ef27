/*
 * An NSView subclass with no added behavior, registered as "ExceptionView" so a nib can create it.
 */
using System;
using AppKit;
using Foundation;

namespace MacInstaller
{
	[Register ("ExceptionView")]
	public class ExceptionView : NSView
	{
		public ExceptionView (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ExceptionView (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}
	}
}
