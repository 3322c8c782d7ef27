// Stand-in of the macOS AppKit framework (plain replacement, renders nothing): alerts.
using System;
using System.Collections.Generic;
using Foundation;

namespace AppKit
{
	public enum NSAlertStyle : ulong
	{
		Warning = 0,
		Informational = 1,
		Critical = 2,
	}

	public enum NSAlertButtonReturn : long
	{
		First = 1000,
		Second = 1001,
		Third = 1002,
	}

	// RunModal shows `== alert ==` with the message, the informative text, the accessory view and
	// the buttons on the text screen, and waits in a nested main loop until one is clicked.
	public class NSAlert : NSObject
	{
		readonly List<NSButton> buttons = new List<NSButton> ();

		public NSAlertStyle AlertStyle { get; set; }
		public string MessageText { get; set; } = "";
		public string InformativeText { get; set; } = "";
		public NSView AccessoryView { get; set; }
		public bool ShowsHelp { get; set; }
		public bool ShowsSuppressionButton { get; set; }
		public NSImage Icon { get; set; }
		public NSButton [] Buttons => buttons.ToArray ();

		public NSButton AddButton (string title)
		{
			var button = new NSButton { Title = title };
			buttons.Add (button);
			return button;
		}

		// Returns NSAlertButtonReturn.First + the index of the clicked button (an alert without buttons gets OK).
		public nint RunModal ()
		{
			if (buttons.Count == 0)
				AddButton ("OK");
			var app = NSApplication.SharedApplication;
			var content = new NSView ();
			content.AddSubview (Label (MessageText));
			content.AddSubview (Label (InformativeText));
			if (AccessoryView != null)
				content.AddSubview (AccessoryView);
			for (int i = 0; i < buttons.Count; i++) {
				var code = (nint) ((long) NSAlertButtonReturn.First + i);
				buttons [i].Activated += (sender, e) => app.StopModalWithCode (code);
				content.AddSubview (buttons [i]);
			}
			var window = new NSWindow { ContentView = content };
			try {
				return app.RunModalForWindow (window);
			} finally {
				window.ContentView = null;
				content.RemoveFromSuperview ();
				AccessoryView?.RemoveFromSuperview ();
			}
		}

		static NSTextField Label (string text) => new NSTextField { StringValue = text ?? "", Editable = false };
	}
}
