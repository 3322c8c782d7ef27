// Stand-in of the macOS AppKit framework (plain replacement, renders nothing): windows.
using System;
using Foundation;

namespace AppKit
{
	// A window holds the content view tree that the text screen prints.
	public class NSWindow : NSResponder
	{
		NSView contentView;

		public NSWindow () { }
		public NSWindow (IntPtr handle) : base (handle) { }

		public virtual NSView ContentView {
			get => contentView;
			set {
				if (contentView != null)
					contentView.OwnerWindow = null;
				contentView = value;
				if (value != null)
					value.OwnerWindow = this;
				value?.Changed ();
			}
		}
	}
}
