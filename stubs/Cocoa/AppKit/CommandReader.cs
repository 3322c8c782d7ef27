// Stand-in of the macOS user input: typed commands read by a background thread and carried out on the main loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Foundation;

namespace AppKit
{
	// One command per line: `click <title>`, `set <field> <text>`, `wait <text>`, `quit`; blank lines
	// and lines starting with # are skipped. End of input ends the program once pending work is done.
	static class CommandReader
	{
		// How long `wait <text>` waits before the program ends with exit code 1.
		static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds (60);

		internal static void Start (TextReader reader)
		{
			if (reader == null)
				return;
			new Thread (() => Read (reader)) { IsBackground = true, Name = "Commands" }.Start ();
		}

		static void Read (TextReader reader)
		{
			string line;
			while ((line = reader.ReadLine ()) != null) {
				line = line.Trim ();
				if (line.Length == 0 || line.StartsWith ("#", StringComparison.Ordinal))
					continue;
				int space = line.IndexOf (' ');
				var verb = space < 0 ? line : line.Substring (0, space);
				var arg = space < 0 ? "" : line.Substring (space + 1).Trim ();
				var command = line;
				switch (verb) {
				case "wait":
					MainLoop.Post (() => TextScreen.Print ("> " + command));
					if (!TextScreen.WaitFor (arg, WaitTimeout)) {
						TextScreen.Print ($"wait: \"{arg}\" did not appear on the screen within {WaitTimeout.TotalSeconds} s; quitting.");
						Environment.ExitCode = 1;
						MainLoop.Post (() => NSApplication.SharedApplication.Exit ());
						return;
					}
					break;
				case "click":
					MainLoop.Post (() => { TextScreen.Print ("> " + command); Click (arg); });
					break;
				case "set":
					MainLoop.Post (() => { TextScreen.Print ("> " + command); Set (arg); });
					break;
				case "quit":
					MainLoop.Post (() => { TextScreen.Print ("> " + command); NSApplication.SharedApplication.Terminate (null); });
					break;
				default:
					MainLoop.Post (() => TextScreen.Print ($"unknown command: {command} (use click, set, wait or quit)"));
					break;
				}
			}
			MainLoop.Post (EndOfInput);
		}

		// Runs once nothing else is queued; then the program ends without asking.
		static void EndOfInput ()
		{
			if (MainLoop.Pending > 0) {
				MainLoop.Post (EndOfInput);
				return;
			}
			NSApplication.SharedApplication.Exit ();
		}

		// The visible views where input goes, in tree order.
		static List<NSView> InputViews ()
		{
			var views = new List<NSView> ();
			var root = NSApplication.SharedApplication.InputWindow?.ContentView;
			if (root != null && !root.Hidden)
				Collect (root, views);
			return views;
		}

		static void Collect (NSView view, List<NSView> views)
		{
			views.Add (view);
			foreach (var v in view.ScreenChildren)
				if (!v.Hidden)
					Collect (v, views);
		}

		static string Normalize (string s) => (s ?? "").Replace ("…", "...").Replace ('\n', ' ').Trim ().ToLowerInvariant ();

		// A button or checkbox by title; else a link in a web view; else a label that has an action or
		// lies in a view handling mouse clicks.
		static void Click (string name)
		{
			var key = Normalize (name);
			var views = InputViews ();
			NSButton disabled = null;
			foreach (var v in views) {
				if (v is NSButton button && Normalize (button.ScreenTitle) == key) {
					if (button.Enabled) {
						button.PerformClick (null);
						return;
					}
					disabled ??= button;
				}
			}
			if (disabled != null) {
				TextScreen.Print ($"click: \"{name}\" is disabled");
				return;
			}
			foreach (var v in views) {
				if (v is WebKit.WebView web && web.LinkNamed (name) is string href) {
					web.FollowLink (href);
					return;
				}
			}
			foreach (var v in views) {
				if (!(v is NSTextField label) || label.Editable || Normalize (label.StringValue) != key)
					continue;
				if (label.HasAction) {
					label.SendAction ();
					return;
				}
				for (var up = label.Superview; up != null; up = up.Superview) {
					if (up.GetType ().GetMethod ("MouseUp", new [] { typeof (NSEvent) }).DeclaringType != typeof (NSResponder)) {
						up.MouseUp (new NSEvent (NSEventType.LeftMouseUp));
						return;
					}
				}
			}
			TextScreen.Print ($"click: nothing named \"{name}\" on the screen");
		}

		// `set <name> <text>`: the editable field or combo box whose outlet name, placeholder or
		// current value is the longest match at the start of the argument gets the rest as its value.
		static void Set (string arg)
		{
			NSTextField best = null;
			string bestName = null;
			foreach (var v in InputViews ()) {
				if (!(v is NSTextField field) || !field.Editable || !field.Enabled)
					continue;
				foreach (var name in new [] { field.OutletName, field.PlaceholderString, field.StringValue }) {
					if (string.IsNullOrEmpty (name) || (bestName != null && name.Length <= bestName.Length))
						continue;
					if (arg == name || arg.StartsWith (name + " ", StringComparison.Ordinal)) {
						best = field;
						bestName = name;
					}
				}
			}
			if (best == null) {
				TextScreen.Print ($"set: no field on the screen matches \"{arg}\"");
				return;
			}
			best.StringValue = arg.Length > bestName.Length ? arg.Substring (bestName.Length + 1) : "";
			best.SendAction ();
		}
	}
}
