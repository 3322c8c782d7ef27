// Stand-in of the macOS AppKit framework (plain replacement, renders nothing): controls.
using System;
using Foundation;

namespace AppKit
{
	public class NSControl : NSView
	{
		string stringValue = "";
		bool enabled = true;

		public NSControl () { }
		public NSControl (IntPtr handle) : base (handle) { }

		public virtual NSFont Font { get; set; } = NSFont.SystemFontOfSize (13);

		public virtual string StringValue {
			get => stringValue;
			set { stringValue = value ?? ""; Changed (); }
		}

		public virtual bool Enabled {
			get => enabled;
			set { enabled = value; Changed (); }
		}
	}

	public class NSTextField : NSControl
	{
		public NSTextField () { }
		public NSTextField (IntPtr handle) : base (handle) { }
	}
}
