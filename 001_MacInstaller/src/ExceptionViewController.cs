/*
 * Shows an exception's type, message and full text in the "ExceptionView" nib. Only the Exception
 * constructor stores one, and AwakeFromNib reads it. Without one, placeholder strings fill the
 * type and message fields and the stack trace view keeps its nib content.
 */
using System;
using AppKit;
using Foundation;

using Mono.Unix;

namespace MacInstaller
{
	[Register ("ExceptionViewController")]
	public partial class ExceptionViewController : NSViewController
	{
		Exception ex;

		public ExceptionViewController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ExceptionViewController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public ExceptionViewController ()
			: base ("ExceptionView", NSBundle.MainBundle)
		{
			Initialize ();
		}

		public ExceptionViewController (Exception ex) : base ("ExceptionView", NSBundle.MainBundle)
		{
			Initialize (ex);
		}
		
		public new ExceptionView View {
			get { return (ExceptionView) base.View; }
		}

		void Initialize (Exception ex = null)
		{
			this.ex = ex;
		}

		public override void AwakeFromNib ()
		{
			if (ex != null){
				ExceptionType.StringValue = ex.GetType ().FullName;
				ExceptionMessage.StringValue = ex.Message;
				// ToString gives type, message and stack trace, including inner exceptions.
				StackTraceTextView.Value = ex.ToString ();
			} else {
				ExceptionType.StringValue = Catalog.GetString ("No exception type information.");
				ExceptionMessage.StringValue = Catalog.GetString ("No exception message available.");
			}
		}		
	}
}
