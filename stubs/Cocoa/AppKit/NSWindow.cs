// Stand-in of the macOS AppKit framework (plain replacement, renders nothing): windows and their sheets.
using System;
using System.Collections.Generic;
using Foundation;

namespace AppKit
{
	[Flags]
	public enum NSWindowStyle : ulong
	{
		Borderless = 0,
		Titled = 1,
		Closable = 2,
		Miniaturizable = 4,
		Resizable = 8,
	}

	// A window holds the content view tree that the text screen prints; the key window is the last one ordered front.
	public class NSWindow : NSResponder
	{
		NSView contentView;
		string title = "";
		readonly List<NSWindow> sheets = new List<NSWindow> ();

		public NSWindow () { }
		public NSWindow (IntPtr handle) : base (handle) { }
		public NSWindow (NSCoder coder) : base (coder) { }

		public virtual NSView ContentView {
			get => contentView;
			set {
				var old = contentView;
				if (old != null) {
					old.OwnerWindow = null;
					old.WindowChanged (this, null);
				}
				contentView = value;
				if (value != null) {
					value.RemoveFromSuperview ();
					var from = value.OwnerWindow;
					value.OwnerWindow = this;
					value.WindowChanged (from, this);
				}
				TextScreen.Invalidate ();
			}
		}

		public string Title {
			get => title;
			set { title = value ?? ""; TextScreen.Invalidate (); }
		}

		public NSWindowStyle StyleMask { get; set; } = NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable | NSWindowStyle.Resizable;
		public bool ViewsNeedDisplay { get; set; }
		public NSResponder FirstResponder { get; private set; }
		public bool IsVisible => NSApplication.SharedApplication.VisibleWindows.Contains (this);
		public bool IsKeyWindow => NSApplication.SharedApplication.KeyWindow == this;

		// The sheet shown over this window (the last one attached), or null.
		public NSWindow AttachedSheet => sheets.Count > 0 ? sheets [sheets.Count - 1] : null;
		internal NSWindow SheetParent { get; private set; }

		public bool MakeFirstResponder (NSResponder aResponder)
		{
			FirstResponder = aResponder;
			return true;
		}

		public void MakeKeyAndOrderFront (NSObject sender) => NSApplication.SharedApplication.OrderFront (this);
		public void OrderFront (NSObject sender) => NSApplication.SharedApplication.OrderFront (this);
		public void OrderOut (NSObject sender) => NSApplication.SharedApplication.OrderOut (this);
		public virtual void Close () => NSApplication.SharedApplication.OrderOut (this, closing: true);
		public void Center () { }
		public void Display () { }

		internal void AttachSheet (NSWindow sheet)
		{
			sheets.Add (sheet);
			sheet.SheetParent = this;
			TextScreen.Invalidate ();
		}

		internal void DetachSheet (NSWindow sheet)
		{
			if (sheets.Remove (sheet))
				sheet.SheetParent = null;
			TextScreen.Invalidate ();
		}

		// The window where input goes: the sheet on top, if any, else the window itself.
		internal NSWindow Front => AttachedSheet?.Front ?? this;

		// The title line, the content, then each sheet over it.
		internal void Render (List<string> lines, string heading)
		{
			lines.Add (string.IsNullOrEmpty (Title) ? $"== {heading} ==" : $"== {Title} ==");
			if (contentView != null && !contentView.Hidden)
				contentView.Render (lines);
			foreach (var sheet in sheets)
				sheet.Render (lines, "sheet");
		}
	}
}
