// Stand-in of the macOS AppKit framework (plain replacement, renders nothing): responders, views and layout bookkeeping.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreAnimation;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public class NSEvent : NSObject
	{
		public NSEvent (NSEventType type) { Type = type; }

		public NSEventType Type { get; }
		public nint ClickCount { get; set; } = 1;
		public CGPoint LocationInWindow { get; set; }
	}

	public enum NSEventType : ulong
	{
		LeftMouseDown = 1,
		LeftMouseUp = 2,
		RightMouseDown = 3,
		RightMouseUp = 4,
		MouseMoved = 5,
		MouseEntered = 8,
		MouseExited = 9,
		KeyDown = 10,
		KeyUp = 11,
		CursorUpdate = 17,
	}

	public class NSResponder : NSObject
	{
		public NSResponder () { }
		public NSResponder (IntPtr handle) : base (handle) { }
		public NSResponder (NSCoder coder) : base (coder) { }

		public virtual NSResponder NextResponder { get; set; }

		public virtual bool AcceptsFirstResponder () => false;
		public virtual bool BecomeFirstResponder () => true;
		public virtual bool ResignFirstResponder () => true;
		public virtual void MouseDown (NSEvent theEvent) { }
		public virtual void MouseUp (NSEvent theEvent) { }
		public virtual void MouseEntered (NSEvent theEvent) { }
		public virtual void MouseExited (NSEvent theEvent) { }
		public virtual void MouseMoved (NSEvent theEvent) { }
		public virtual void CursorUpdate (NSEvent theEvent) { }
		public virtual void KeyDown (NSEvent theEvent) { }
	}

	[Flags]
	public enum NSTrackingAreaOptions : ulong
	{
		MouseEnteredAndExited = 0x01,
		MouseMoved = 0x02,
		CursorUpdate = 0x04,
		ActiveWhenFirstResponder = 0x10,
		ActiveInKeyWindow = 0x20,
		ActiveInActiveApp = 0x40,
		ActiveAlways = 0x80,
		AssumeInside = 0x100,
		InVisibleRect = 0x200,
		EnabledDuringMouseDrag = 0x400,
	}

	public class NSTrackingArea : NSObject
	{
		public NSTrackingArea (CGRect rect, NSTrackingAreaOptions options, NSObject owner, NSDictionary userInfo)
		{
			Rect = rect;
			Options = options;
			Owner = owner;
			UserInfo = userInfo;
		}

		public CGRect Rect { get; }
		public NSTrackingAreaOptions Options { get; }
		public NSObject Owner { get; }
		public NSDictionary UserInfo { get; }
	}

	[Flags]
	public enum NSViewResizingMask : ulong
	{
		NotSizable = 0,
		MinXMargin = 1,
		WidthSizable = 2,
		MaxXMargin = 4,
		MinYMargin = 8,
		HeightSizable = 16,
		MaxYMargin = 32,
	}

	public enum NSWindowOrderingMode : long
	{
		Below = -1,
		Out = 0,
		Above = 1,
	}

	// A view is a node of the window's tree; the text screen prints the visible nodes in tree order.
	public class NSView : NSResponder
	{
		readonly List<NSView> subviews = new List<NSView> ();
		readonly List<NSLayoutConstraint> constraints = new List<NSLayoutConstraint> ();
		readonly List<NSTrackingArea> trackingAreas = new List<NSTrackingArea> ();
		CGRect frame;
		bool hidden, wantsLayer;
		CALayer layer;

		public NSView () { }
		public NSView (CGRect frameRect) { frame = frameRect; }
		public NSView (IntPtr handle) : base (handle) { }
		public NSView (NSCoder coder) : base (coder) { }

		// The outlet name the nib loader connected the view to (a name for `set` and the screen).
		internal string OutletName { get; set; }
		internal NSWindow OwnerWindow { get; set; }
		// The controller whose view this is: it hears when the view enters or leaves a window.
		internal NSViewController ViewController { get; set; }

		public virtual CGRect Frame {
			get => frame;
			set { frame = value; Changed (); }
		}

		/// <summary>
		/// Bounds here is always the frame's size at origin zero, and setting it resizes the frame;
		/// in AppKit, setting bounds changes only the view's own coordinate system and leaves the
		/// frame as it is.
		/// </summary>
		public virtual CGRect Bounds {
			get => new CGRect (0, 0, frame.Width, frame.Height);
			set => frame.Size = value.Size;
		}

		public virtual bool Hidden {
			get => hidden;
			set { hidden = value; Changed (); }
		}

		public bool IsHiddenOrHasHiddenAncestor {
			get {
				for (var v = this; v != null; v = v.Superview)
					if (v.hidden)
						return true;
				return false;
			}
		}

		public NSView Superview { get; private set; }
		public virtual NSView [] Subviews => subviews.ToArray ();
		public NSWindow Window {
			get {
				var v = this;
				while (v.Superview != null)
					v = v.Superview;
				return v.OwnerWindow;
			}
		}

		public string Identifier { get; set; }
		public string ToolTip { get; set; }
		public nfloat AlphaValue { get; set; } = 1;
		public bool NeedsDisplay { get; set; }
		public bool NeedsLayout { get; set; }
		public bool TranslatesAutoresizingMaskIntoConstraints { get; set; } = true;
		public NSViewResizingMask AutoresizingMask { get; set; }
		public bool AutoresizesSubviews { get; set; } = true;
		public bool LayerUsesCoreImageFilters { get; set; }
		// Nothing animates: the animator proxy is the view itself, so changes apply at once.
		public NSView Animator => this;
		public virtual bool IsFlipped => false;
		public virtual CGSize IntrinsicContentSize => new CGSize (-1, -1);
		/// <summary>
		/// AppKit computes this from the view's constraints; this stub just returns the current
		/// frame size.
		/// </summary>
		public virtual CGSize FittingSize => frame.Size;

		public virtual bool WantsLayer {
			get => wantsLayer;
			set {
				wantsLayer = value;
				if (value && layer == null)
					layer = new CALayer { Bounds = Bounds };
			}
		}

		public virtual CALayer Layer {
			get => layer;
			set => layer = value;
		}

		public NSLayoutConstraint [] Constraints => constraints.ToArray ();
		public NSTrackingArea [] TrackingAreas () => trackingAreas.ToArray ();

		public virtual void AddSubview (NSView aView)
		{
			if (aView == null || aView == this)
				return;
			aView.Superview?.Remove (aView);
			var oldWindow = aView.Window;
			subviews.Add (aView);
			aView.Superview = this;
			aView.ViewDidMoveToSuperview ();
			aView.WindowChanged (oldWindow, Window);
			Changed ();
		}

		/// <summary>
		/// Above ignores otherView and leaves the view on top of all its siblings, whereas AppKit
		/// places it just above otherView.
		/// </summary>
		public virtual void AddSubview (NSView aView, NSWindowOrderingMode place, NSView otherView)
		{
			AddSubview (aView);
			if (place == NSWindowOrderingMode.Below) {
				subviews.Remove (aView);
				var i = otherView == null ? -1 : subviews.IndexOf (otherView);
				subviews.Insert (i < 0 ? 0 : i, aView);
			}
		}

		public virtual void RemoveFromSuperview () => Superview?.Remove (this);
		public void RemoveFromSuperviewWithoutNeedingDisplay () => RemoveFromSuperview ();

		internal virtual void Remove (NSView child)
		{
			var oldWindow = child.Window;
			if (subviews.Remove (child)) {
				child.Superview = null;
				child.ViewDidMoveToSuperview ();
				child.WindowChanged (oldWindow, null);
				Changed ();
			}
		}

		// Tells the controllers in the subtree that their views appeared in or left a window.
		internal void WindowChanged (NSWindow oldWindow, NSWindow newWindow)
		{
			if (oldWindow == newWindow)
				return;
			var tree = new List<NSView> ();
			Collect (tree);
			foreach (var v in tree) {
				var vc = v.ViewController;
				if (vc != null && newWindow != null && oldWindow == null) {
					vc.ViewWillAppear ();
					vc.ViewDidAppear ();
					vc.ViewWillLayout ();
					vc.ViewDidLayout ();
				} else if (vc != null && newWindow == null) {
					vc.ViewWillDisappear ();
					vc.ViewDidDisappear ();
				}
				v.ViewDidMoveToWindow ();
			}
		}

		void Collect (List<NSView> tree)
		{
			tree.Add (this);
			foreach (var v in subviews)
				v.Collect (tree);
		}

		public virtual bool AcceptsFirstMouse (NSEvent theEvent) => false;
		public virtual void ViewDidMoveToSuperview () { }
		public virtual void ViewDidMoveToWindow () { }
		public virtual void DrawRect (CGRect dirtyRect) { }
		public virtual void ResetCursorRects () { }
		public virtual void UpdateTrackingAreas () { }
		public virtual void Layout () { }
		public virtual void UpdateConstraints () { }

		public void SetNeedsDisplayInRect (CGRect invalidRect) => NeedsDisplay = true;
		public void Display () { }
		/// <summary>
		/// This stub runs no layout pass and calls neither UpdateConstraints nor Layout, which
		/// AppKit runs for the subtree when it needs layout.
		/// </summary>
		public void LayoutSubtreeIfNeeded () { }
		/// <summary>
		/// This stub returns the full bounds, whereas AppKit clips them by the enclosing scroll and
		/// clip views.
		/// </summary>
		public CGRect VisibleRect () => Bounds;
		public void AddCursorRect (CGRect aRect, NSCursor cursor) { }
		public void DiscardCursorRects () { }
		public void AddTrackingArea (NSTrackingArea trackingArea) => trackingAreas.Add (trackingArea);
		public void RemoveTrackingArea (NSTrackingArea trackingArea) => trackingAreas.Remove (trackingArea);
		public void AddConstraint (NSLayoutConstraint constraint) => constraints.Add (constraint);
		public void AddConstraints (NSLayoutConstraint [] newConstraints) => constraints.AddRange (newConstraints);
		public void RemoveConstraint (NSLayoutConstraint constraint) => constraints.Remove (constraint);
		public void RemoveConstraints (NSLayoutConstraint [] oldConstraints) { foreach (var c in oldConstraints) constraints.Remove (c); }
		public void SetFrameSize (CGSize newSize) => Frame = new CGRect (frame.X, frame.Y, newSize.Width, newSize.Height);
		public void SetFrameOrigin (CGPoint newOrigin) => Frame = new CGRect (newOrigin.X, newOrigin.Y, frame.Width, frame.Height);
		/// <summary>
		/// Both conversions return their input unchanged, whereas AppKit converts between the two
		/// views' coordinate systems.
		/// </summary>
		public CGPoint ConvertPointFromView (CGPoint aPoint, NSView aView) => aPoint;
		public CGRect ConvertRectToView (CGRect aRect, NSView aView) => aRect;

		public NSLayoutAnchor LeadingAnchor => new NSLayoutAnchor (this, "leading");
		public NSLayoutAnchor TrailingAnchor => new NSLayoutAnchor (this, "trailing");
		public NSLayoutAnchor TopAnchor => new NSLayoutAnchor (this, "top");
		public NSLayoutAnchor BottomAnchor => new NSLayoutAnchor (this, "bottom");
		public NSLayoutAnchor WidthAnchor => new NSLayoutAnchor (this, "width");
		public NSLayoutAnchor HeightAnchor => new NSLayoutAnchor (this, "height");
		public NSLayoutAnchor CenterXAnchor => new NSLayoutAnchor (this, "centerX");
		public NSLayoutAnchor CenterYAnchor => new NSLayoutAnchor (this, "centerY");

		// A view's lines on the text screen (its own text, then its visible subviews').
		internal virtual void Render (List<string> lines)
		{
			NSView shown = null;
			foreach (var v in ScreenChildren) {
				if (v.Hidden || v == shown)
					continue;
				v.Render (lines);
				// An untitled checkbox printed the label next to it as its title.
				if (v is NSButton b && b.IsCheckbox && b.Title.Length == 0)
					shown = b.NextLabel ();
			}
		}

		internal virtual IEnumerable<NSView> ScreenChildren => subviews;

		// Tells the text screen that something visible may have changed.
		internal void Changed () => TextScreen.Invalidate ();

		public override string ToString () => $"{GetType ().Name} {OutletName ?? Identifier}".TrimEnd ();
	}

	public enum NSLayoutPriority
	{
		Required = 1000,
		DefaultHigh = 750,
		DefaultLow = 250,
	}

	public class NSLayoutAnchor : NSObject
	{
		internal NSLayoutAnchor (NSView view, string attribute) { View = view; Attribute = attribute; }

		internal NSView View { get; }
		internal string Attribute { get; }

		/// <summary>
		/// The anchors are not recorded in the constraint, and unlike AppKit, where a constraint
		/// made from anchors starts inactive, these start Active.
		/// </summary>
		public NSLayoutConstraint ConstraintEqualToAnchor (NSLayoutAnchor anchor) => new NSLayoutConstraint ();
		public NSLayoutConstraint ConstraintEqualToAnchor (NSLayoutAnchor anchor, nfloat constant) => new NSLayoutConstraint { Constant = constant };
		public NSLayoutConstraint ConstraintEqualToConstant (nfloat constant) => new NSLayoutConstraint { Constant = constant };
	}

	// Layout is not computed; a constraint only keeps its values.
	public class NSLayoutConstraint : NSObject
	{
		public NSLayoutConstraint () { }
		public NSLayoutConstraint (IntPtr handle) : base (handle) { }
		public NSLayoutConstraint (NSCoder coder) : base (coder) { }

		public nfloat Constant { get; set; }
		public float Priority { get; set; } = 1000;
		public bool Active { get; set; } = true;
		public nfloat Multiplier { get; set; } = 1;
		public string Identifier { get; set; }

		public static void ActivateConstraints (NSLayoutConstraint [] constraints) { foreach (var c in constraints) c.Active = true; }
		public static void DeactivateConstraints (NSLayoutConstraint [] constraints) { foreach (var c in constraints) c.Active = false; }
	}

	public class NSAnimationContext : NSObject
	{
		public static NSAnimationContext CurrentContext { get; } = new NSAnimationContext ();

		public double Duration { get; set; }
		public bool AllowsImplicitAnimation { get; set; }

		// Nothing animates: the changes run at once, then the completion handler.
		public static void RunAnimation (Action<NSAnimationContext> changes, Action completionHandler = null)
		{
			changes?.Invoke (CurrentContext);
			completionHandler?.Invoke ();
		}

		public static void BeginGrouping () { }
		public static void EndGrouping () { }
	}
}
