// Stand-in of the macOS AppKit framework (plain replacement, renders nothing): boxes, scroll views and stack views (containers of other views).
using System;
using System.Collections.Generic;
using System.Linq;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public enum NSTitlePosition : ulong
	{
		NoTitle = 0,
		AboveTop = 1,
		AtTop = 2,
		BelowTop = 3,
		AboveBottom = 4,
		AtBottom = 5,
		BelowBottom = 6,
	}

	public enum NSBoxType : ulong
	{
		NSBoxPrimary = 0,
		NSBoxSecondary = 1,
		NSBoxSeparator = 2,
		NSBoxOldStyle = 3,
		NSBoxCustom = 4,
	}

	public enum NSBorderType : ulong
	{
		NoBorder = 0,
		LineBorder = 1,
		BezelBorder = 2,
		GrooveBorder = 3,
	}

	// A box holds one content view; a titled box prints its title above the content.
	public class NSBox : NSView
	{
		NSView contentView;
		string title = "";

		public NSBox () { ContentView = new NSView (); }
		public NSBox (IntPtr handle) : base (handle) { ContentView = new NSView (); }
		public NSBox (NSCoder coder) : base (coder) { ContentView = new NSView (); }

		public virtual string Title {
			get => title;
			set { title = value ?? ""; Changed (); }
		}

		public virtual NSTitlePosition TitlePosition { get; set; } = NSTitlePosition.NoTitle;
		public NSBoxType BoxType { get; set; }
		public NSBorderType BorderType { get; set; }
		public nfloat BorderWidth { get; set; } = 1;
		public NSColor BorderColor { get; set; }
		public NSColor FillColor { get; set; }
		public bool Transparent { get; set; }
		public CGSize ContentViewMargins { get; set; }

		public NSView ContentView {
			get => contentView;
			set {
				contentView?.RemoveFromSuperview ();
				contentView = value;
				if (value != null)
					AddSubview (value);
			}
		}

		internal override void Render (List<string> lines)
		{
			if (TitlePosition != NSTitlePosition.NoTitle && !string.IsNullOrEmpty (Title))
				lines.Add (Title);
			base.Render (lines);
		}
	}

	// The document view is the scrolled content; all of it is printed (nothing is clipped).
	public class NSScrollView : NSView
	{
		NSView documentView;

		public NSScrollView () { }
		public NSScrollView (IntPtr handle) : base (handle) { }
		public NSScrollView (NSCoder coder) : base (coder) { }

		public NSView DocumentView {
			get => documentView;
			set {
				documentView?.RemoveFromSuperview ();
				documentView = value;
				if (value != null)
					AddSubview (value);
			}
		}

		public bool HasVerticalScroller { get; set; }
		public bool HasHorizontalScroller { get; set; }
	}

	public enum NSStackViewGravity : long
	{
		Top = 1,
		Leading = 1,
		Center = 2,
		Bottom = 3,
		Trailing = 3,
	}

	public enum NSUserInterfaceLayoutOrientation : long
	{
		Horizontal = 0,
		Vertical = 1,
	}

	// A stack view prints its views in order: top gravity, then center, then bottom.
	public class NSStackView : NSView
	{
		readonly Dictionary<NSView, NSStackViewGravity> gravities = new Dictionary<NSView, NSStackViewGravity> ();

		public NSStackView () { }
		public NSStackView (IntPtr handle) : base (handle) { }
		public NSStackView (NSCoder coder) : base (coder) { }

		public NSUserInterfaceLayoutOrientation Orientation { get; set; }
		public nfloat Spacing { get; set; } = 8;

		public void AddView (NSView view, NSStackViewGravity gravity)
		{
			gravities [view] = gravity;
			AddSubview (view);
		}

		public void UpdateConstraintsForSubtreeIfNeeded () { }

		// OrderBy is a stable sort: views of one gravity keep the order they were added in.
		internal override IEnumerable<NSView> ScreenChildren =>
			Subviews.OrderBy (v => gravities.TryGetValue (v, out var g) ? g : NSStackViewGravity.Top);
	}
}
