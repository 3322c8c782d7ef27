// Stand-in of the macOS AppKit framework (plain replacement, renders nothing): combo boxes.
using System;
using System.Collections.Generic;
using Foundation;

namespace AppKit
{
	// Prints as `<name>: [value] (choices: a, b)`; `set <name> <text>` types the value.
	public class NSComboBox : NSTextField
	{
		readonly List<NSObject> items = new List<NSObject> ();

		public NSComboBox () { }
		public NSComboBox (IntPtr handle) : base (handle) { Editable = true; }
		public NSComboBox (NSCoder coder) : base (coder) { Editable = true; }

		public nint Count => items.Count;
		public nint SelectedIndex => items.FindIndex (i => i?.ToString () == StringValue);

		public void Add (NSObject value)
		{
			items.Add (value);
			Changed ();
		}

		public void SelectItem (nint index)
		{
			if (index >= 0 && index < items.Count)
				StringValue = items [(int) index]?.ToString ();
		}

		internal override void Render (List<string> lines)
		{
			var choices = items.ConvertAll (i => i?.ToString ());
			lines.Add ($"{FieldName}: [{StringValue}]" + (choices.Count > 0 ? $" (choices: {string.Join (", ", choices)})" : ""));
		}
	}
}
