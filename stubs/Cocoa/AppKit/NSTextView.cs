// Stand-in of the macOS AppKit framework (plain replacement, renders nothing): text views.
using System;
using System.Collections.Generic;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public class NSText : NSView
	{
		public NSText () { }
		public NSText (IntPtr handle) : base (handle) { }
		public NSText (NSCoder coder) : base (coder) { }
	}

	// The text lives in the text storage; the text screen prints it line by line.
	public class NSTextView : NSText
	{
		readonly NSTextStorage storage = new NSTextStorage ();
		NSFont font = NSFont.SystemFontOfSize (12);

		public NSTextView () { Init (); }
		public NSTextView (CGRect frameRect) { Frame = frameRect; Init (); }
		public NSTextView (IntPtr handle) : base (handle) { Init (); }
		public NSTextView (NSCoder coder) : base (coder) { Init (); }

		void Init ()
		{
			var container = new NSTextContainer ();
			var manager = new NSLayoutManager ();
			manager.AddTextContainer (container);
			storage.AddLayoutManager (manager);
			storage.Changed = Changed;
			TextContainer = container;
		}

		public NSTextStorage TextStorage => storage;
		public NSAttributedString AttributedString => storage;
		public NSTextContainer TextContainer { get; private set; }
		public NSLayoutManager LayoutManager => storage.LayoutManagers [0];

		public string Value {
			get => storage.Value;
			set => storage.SetString (new NSAttributedString (value ?? "", font, TextColor));
		}

		public NSFont Font {
			get => font;
			// Only text assigned later through Value takes the new font; AppKit's setter also
			// changes the font of the text already in the view.
			set => font = value;
		}

		public NSColor TextColor { get; set; }
		public NSColor BackgroundColor { get; set; }
		public bool Editable { get; set; } = true;
		public bool Selectable { get; set; } = true;
		public bool DrawsBackground { get; set; } = true;
		public NSDictionary LinkTextAttributes { get; set; }
		public NSParagraphStyle DefaultParagraphStyle { get; set; }
		public CGSize TextContainerInset { get; set; }

		/// <summary>
		/// Scrolling does nothing in this stub, whereas AppKit scrolls the enclosing clip view.
		/// </summary>
		public void ScrollPoint (CGPoint point) { }
		public void ScrollRangeToVisible (NSRange range) { }

		internal override void Render (List<string> lines) => TextScreen.AddText (lines, storage.Value);
	}
}
