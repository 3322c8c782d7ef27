// Stand-in of the macOS AppKit framework (plain replacement, renders nothing): buttons and checkboxes.
using System;
using System.Collections.Generic;
using Foundation;

namespace AppKit
{
	public enum NSCellStateValue : long
	{
		Mixed = -1,
		Off = 0,
		On = 1,
	}

	public enum NSButtonType : ulong
	{
		MomentaryLightButton = 0,
		PushOnPushOff = 1,
		Toggle = 2,
		Switch = 3,
		Radio = 4,
		MomentaryChange = 5,
		OnOff = 6,
		MomentaryPushIn = 7,
	}

	// A push button prints as `[ Title ]`, a checkbox as `[x] Title`; `click <title>` presses it.
	public class NSButton : NSControl
	{
		string title = "";

		public NSButton () { }
		public NSButton (IntPtr handle) : base (handle) { }
		public NSButton (NSCoder coder) : base (coder) { }

		public new NSButtonCell Cell => (NSButtonCell) base.Cell;
		internal override NSCell CreateCell () => new NSButtonCell ();

		public virtual string Title {
			get => title;
			set { title = value ?? ""; Changed (); }
		}

		public string AlternateTitle { get; set; } = "";
		public string KeyEquivalent { get; set; } = "";

		NSCellStateValue state;
		public NSCellStateValue State {
			get => state;
			set { state = value; Changed (); }
		}

		public NSButtonType ButtonType { get; private set; } = NSButtonType.MomentaryPushIn;

		public void SetButtonType (NSButtonType type) => ButtonType = type;

		internal bool IsCheckbox => ButtonType == NSButtonType.Switch || ButtonType == NSButtonType.Radio;

		internal override string CellTitle {
			get => Title;
			set => Title = value;
		}

		// As a user's click: a checkbox flips its state first, then the action is sent.
		public void PerformClick (NSObject sender)
		{
			if (!Enabled)
				return;
			if (IsCheckbox)
				State = State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
			SendAction ();
		}

		// The name `click` matches: the title, or for an untitled checkbox the label next to it.
		internal string ScreenTitle {
			get {
				if (!IsCheckbox || Title.Length > 0 || Superview == null)
					return Title;
				return NextLabel ()?.StringValue ?? "";
			}
		}

		// The first visible label after this checkbox among its siblings: an untitled checkbox's title on screen.
		internal NSTextField NextLabel ()
		{
			var siblings = Superview.Subviews;
			for (int i = Array.IndexOf (siblings, this) + 1; i < siblings.Length; i++)
				if (siblings [i] is NSTextField field && !field.Editable && !field.Hidden && field.StringValue.Length > 0)
					return field;
			return null;
		}

		internal override void Render (List<string> lines)
		{
			var suffix = Enabled ? "" : " (disabled)";
			if (IsCheckbox) {
				var mark = State == NSCellStateValue.On ? "x" : State == NSCellStateValue.Mixed ? "-" : " ";
				lines.Add ($"[{mark}] {TextScreen.OneLine (ScreenTitle)}{suffix}");
			} else {
				lines.Add ($"[ {TextScreen.OneLine (Title)} ]{suffix}");
			}
		}
	}
}
