/*
 * Shows a text label followed by a horizontal line that fills the rest of the row. Text set before
 * the outlets connect is kept in a field. AwakeFromNib replays it through the setter, which sizes
 * the label and moves the line on the main thread.
 */
using System;
using System.Linq;

using Foundation;
using AppKit;

using Xamarin.Web.Installer;
using Xamarin.MacDev;

namespace MacInstaller
{
	[Register ("ProductInfoDelimiterController")]
	public class ProductInfoDelimiterController : NSViewController
	{
		#region Constructors

		// Called when created from unmanaged code
		public ProductInfoDelimiterController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public ProductInfoDelimiterController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Call to load from the XIB/NIB file
		public ProductInfoDelimiterController () : base ("ProductInfoDelimiter", NSBundle.MainBundle)
		{
			Initialize ();
		}

		#endregion

		string text;
		public string Text {
			// Returns the live label once it is connected, otherwise the pending text, and an
			// empty string when neither exists.
			get { return Info != null ? Info.StringValue : text != null ? text : string.Empty; }
			set {
				if (Info == null) {
					text = value;
				} else {
					RunOnMainThread (() => {
						Info.StringValue = value;
						Info.SizeToFit ();
						// The line starts 8 points right of the sized label and runs to the
						// superview's right edge, both in the superview's own coordinates; a label
						// ending at x=120 in a superview 400 wide gives a line from 128 that is 272 wide.
						var startX = Info.Frame.Right + 8;
						var width = Info.Superview.Bounds.Right - startX;
						Line.Frame = new CoreGraphics.CGRect (
							startX,
							Line.Frame.Y,
							width,
							Line.Frame.Height);
					});
				}
			}
		}

		public ProductInfoDelimiter View {
			get { return (ProductInfoDelimiter)base.View; }
		}
		
		// Shared initialization code
		void Initialize ()
		{
		}

		// This code will run when the view is fully instantiated from the main NIB that we have told it to load (in the constructor above),
		// and all of the objects in the constructor have been associated with their outlets.
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			// set the view's controller
			View.Controller = this;
			// Replays the text stored before the outlets existed; Info is now set, so the setter
			// takes the layout branch.
			Text = text;
		}

		#region Thread trampolines

		void RunOnMainThread (Action code)
		{
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (() => {
					code.Invoke ();
				});
			}
		}

		#endregion

		[Outlet]
		NSTextField Info { get; set; }

		[Outlet]
		NSBox Line { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (Info != null) {
				Info.Dispose ();
				Info = null;
			}

			if (Line != null) {
				Line.Dispose ();
				Line = null;
			}
		}
	}
}
