// Stand-in of the macOS AppKit framework (plain replacement, renders nothing): controls, cells, text fields and image views.
using System;
using System.Collections.Generic;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	// A cell is the control's own title and placeholder seen through the cell API.
	public class NSCell : NSObject
	{
		internal NSControl Control { get; set; }

		public virtual string Title {
			get => Control?.CellTitle ?? "";
			set { if (Control != null) Control.CellTitle = value; }
		}

		public string StringValue {
			get => Control?.StringValue ?? "";
			set { if (Control != null) Control.StringValue = value; }
		}
	}

	public class NSActionCell : NSCell
	{
	}

	public class NSButtonCell : NSActionCell
	{
	}

	public class NSTextFieldCell : NSActionCell
	{
		public string PlaceholderString {
			get => (Control as NSTextField)?.PlaceholderString;
			set { if (Control is NSTextField textField) textField.PlaceholderString = value; }
		}
	}

	// A control sends its action (the Activated event, then Target/Action) when the user clicks or edits it.
	public class NSControl : NSView
	{
		string stringValue = "";
		bool enabled = true;
		NSCell cell;

		public NSControl () { }
		public NSControl (CGRect frameRect) : base (frameRect) { }
		public NSControl (IntPtr handle) : base (handle) { }
		public NSControl (NSCoder coder) : base (coder) { }

		public event EventHandler Activated;

		public virtual NSFont Font { get; set; } = NSFont.SystemFontOfSize (13);
		public NSObject Target { get; set; }
		public Selector Action { get; set; }
		public NSTextAlignment Alignment { get; set; } = NSTextAlignment.Natural;

		public virtual string StringValue {
			get => stringValue;
			set { stringValue = value ?? ""; Changed (); }
		}

		public double DoubleValue {
			get => double.TryParse (StringValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
			set => StringValue = value.ToString (System.Globalization.CultureInfo.InvariantCulture);
		}

		public virtual bool Enabled {
			get => enabled;
			set { enabled = value; Changed (); }
		}

		public NSCell Cell => cell ??= NewCell ();

		internal virtual NSCell CreateCell () => new NSActionCell ();

		NSCell NewCell ()
		{
			var c = CreateCell ();
			c.Control = this;
			return c;
		}

		// The text the cell's Title stands for: the string value, or a button's title.
		internal virtual string CellTitle {
			get => StringValue;
			set => StringValue = value;
		}

		// Sizes the frame to the text in the control's font (0.6 em per character, 1.2 em per line).
		public virtual void SizeToFit ()
		{
			SetFrameSize (FittingSize);
		}

		public override CGSize FittingSize => new NSString (CellTitle ?? "").StringSize (NSDictionary.FromObjectAndKey (Font, NSStringAttributeKey.Font));

		internal bool HasAction => Activated != null || (Target != null && Action != null);

		// What a click or an edit ends with: the Activated handlers, then the action sent to the target.
		internal void SendAction ()
		{
			Activated?.Invoke (this, EventArgs.Empty);
			if (Target != null && Action != null)
				NibLoader.Perform (Target, Action.Name, this);
		}
	}

	public class NSTextField : NSControl
	{
		public NSTextField () { Editable = true; }
		public NSTextField (CGRect frameRect) : base (frameRect) { Editable = true; }
		public NSTextField (IntPtr handle) : base (handle) { }
		public NSTextField (NSCoder coder) : base (coder) { }

		public new NSTextFieldCell Cell => (NSTextFieldCell) base.Cell;
		internal override NSCell CreateCell () => new NSTextFieldCell ();

		// Nib text fields are labels unless the nib says editable="YES"; fields made in code are editable.
		public bool Editable { get; set; }
		public bool Selectable { get; set; }
		public bool Bordered { get; set; }
		public bool Bezeled { get; set; }
		public bool DrawsBackground { get; set; }
		public bool AllowsEditingTextAttributes { get; set; }
		public NSColor TextColor { get; set; }
		public NSColor BackgroundColor { get; set; }

		public string PlaceholderString { get; set; }

		public NSAttributedString AttributedStringValue {
			get => new NSAttributedString (StringValue, Font, TextColor);
			set => StringValue = value?.Value;
		}

		// A label prints its text; an editable field prints its name (outlet or placeholder) and value.
		internal override void Render (List<string> lines)
		{
			if (Editable) {
				lines.Add ($"{FieldName}: [{StringValue}]");
				return;
			}
			TextScreen.AddText (lines, StringValue);
		}

		internal string FieldName => OutletName ?? (string.IsNullOrEmpty (PlaceholderString) ? "field" : PlaceholderString);
	}

	public enum NSImageScale : ulong
	{
		ProportionallyDown = 0,
		AxesIndependently = 1,
		None = 2,
		ProportionallyUpOrDown = 3,
	}

	// Images are not drawn, so an image view shows nothing on the text screen.
	public class NSImageView : NSControl
	{
		NSImage image;

		public NSImageView () { }
		public NSImageView (IntPtr handle) : base (handle) { }
		public NSImageView (NSCoder coder) : base (coder) { }

		public NSImage Image {
			get => image;
			set { image = value; Changed (); }
		}

		public NSImageScale ImageScaling { get; set; }
	}
}
