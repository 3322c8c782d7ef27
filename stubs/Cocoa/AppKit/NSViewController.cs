// Stand-in of the macOS AppKit framework (plain replacement, renders nothing): view and window controllers loading their nibs on first use.
using System;
using Foundation;

namespace AppKit
{
	// The view is loaded from NibName.xib the first time View is read (as AppKit does).
	public class NSViewController : NSResponder
	{
		NSView view;
		bool loading;
		NSWindow sheetWindow;

		public NSViewController () { }
		public NSViewController (IntPtr handle) : base (handle) { }
		public NSViewController (NSCoder coder) : base (coder) { }
		public NSViewController (string nibNameOrNull, NSBundle nibBundleOrNull)
		{
			NibName = nibNameOrNull;
			NibBundle = nibBundleOrNull;
		}

		public string NibName { get; }
		public NSBundle NibBundle { get; }
		public string Title { get; set; }
		public bool IsViewLoaded => view != null;
		public NSViewController PresentingViewController { get; private set; }

		public virtual NSView View {
			get {
				if (view == null && !loading) {
					loading = true;
					try {
						LoadView ();
					} finally {
						loading = false;
					}
					if (view != null)
						ViewDidLoad ();
				}
				return view;
			}
			set {
				if (view != null && view.ViewController == this)
					view.ViewController = null;
				view = value;
				if (value != null)
					value.ViewController = this;
			}
		}

		// Loads the nib named NibName with this controller as its owner; without a nib, an empty view.
		public virtual void LoadView ()
		{
			if (NibName != null)
				NibLoader.Load (NibName, this);
			else
				View = new NSView ();
		}

		public virtual void ViewDidLoad () { }
		public virtual void ViewWillAppear () { }
		public virtual void ViewDidAppear () { }
		public virtual void ViewWillDisappear () { }
		public virtual void ViewDidDisappear () { }
		public virtual void ViewWillLayout () { }
		public virtual void ViewDidLayout () { }

		// The controller's view shows in a sheet over this controller's window until dismissed.
		public void PresentViewControllerAsSheet (NSViewController viewController)
		{
			var parent = View?.Window ?? NSApplication.SharedApplication.KeyWindow;
			var sheet = new NSWindow ();
			viewController.PresentingViewController = this;
			viewController.sheetWindow = sheet;
			parent?.AttachSheet (sheet);
			sheet.ContentView = viewController.View;
		}

		public void DismissViewController (NSViewController viewController)
		{
			var sheet = viewController.sheetWindow;
			if (sheet == null)
				return;
			viewController.sheetWindow = null;
			viewController.PresentingViewController = null;
			sheet.SheetParent?.DetachSheet (sheet);
			sheet.ContentView = null;
		}
	}

	// The window is loaded from WindowNibName.xib the first time Window is read.
	public class NSWindowController : NSResponder
	{
		NSWindow window;
		bool loading;

		public NSWindowController () { }
		public NSWindowController (IntPtr handle) : base (handle) { }
		public NSWindowController (NSCoder coder) : base (coder) { }
		public NSWindowController (NSWindow window) { this.window = window; }
		public NSWindowController (string windowNibName) { WindowNibName = windowNibName; }

		public string WindowNibName { get; }
		public bool IsWindowLoaded => window != null;

		public virtual NSWindow Window {
			get {
				if (window == null && !loading && WindowNibName != null) {
					loading = true;
					try {
						NibLoader.Load (WindowNibName, this);
					} finally {
						loading = false;
					}
					if (window != null)
						WindowDidLoad ();
				}
				return window;
			}
			set => window = value;
		}

		public virtual void WindowDidLoad () { }

		public virtual void ShowWindow (NSObject sender) => Window?.MakeKeyAndOrderFront (sender);

		public virtual void Close () => Window?.Close ();
	}
}
