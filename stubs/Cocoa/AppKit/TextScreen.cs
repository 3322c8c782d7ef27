// Stand-in of the macOS screen: the key window's visible views (and sheets, modal alerts and panels, opened URLs) printed as text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Foundation;

namespace AppKit
{
	// After each main-loop action that changed something, the screen is rendered; a screen that
	// differs from the last printed one is printed after a separator line.
	static class TextScreen
	{
		const string Separator = "------------------------------------------------------------";

		static readonly object gate = new object ();
		static readonly List<string> opened = new List<string> ();
		static readonly List<(string text, ManualResetEventSlim seen)> waiters = new List<(string, ManualResetEventSlim)> ();
		static volatile bool dirty = true;
		static string printed;

		// Screens and messages are written to standard output.
		static TextWriter Output => Console.Out;

		// The text of the screen as last rendered.
		static string current = "";

		// Marks the screen for a redraw after the running main-loop action (waking the loop when called from another thread).
		internal static void Invalidate ()
		{
			if (dirty)
				return;
			dirty = true;
			if (!MainLoop.IsMainThread)
				MainLoop.Wake ();
		}

		// A URL or file handed to the workspace: shown as `opened: <url>` on the next screen.
		internal static void Opened (string url)
		{
			lock (gate)
				opened.Add (url);
			Invalidate ();
		}

		// Renders the screen if something changed (on the main thread); prints it when it differs from the last one.
		internal static void Update ()
		{
			if (!dirty)
				return;
			dirty = false;
			var text = Render ();
			lock (gate) {
				current = text;
				if (text != printed && (printed != null || text.Length > 0)) {
					if (printed != null)
						Output.WriteLine (Separator);
					Output.Write (text);
					Output.Flush ();
					printed = text;
				}
				foreach (var w in waiters)
					if (text.Contains (w.text))
						w.seen.Set ();
			}
		}

		static string Render ()
		{
			var lines = new List<string> ();
			var app = NSApplication.SharedApplication;
			app.KeyWindow?.Render (lines, "window");
			foreach (var modal in app.ModalWindows)
				modal.Render (lines, modal is NSSavePanel ? "panel" : "alert");
			lock (gate) {
				foreach (var url in opened)
					lines.Add ("opened: " + url);
				opened.Clear ();
			}
			return lines.Count == 0 ? "" : string.Join ("\n", lines) + "\n";
		}

		// Waits until a rendered screen contains the text; false after the time-out.
		internal static bool WaitFor (string text, TimeSpan timeout)
		{
			using (var seen = new ManualResetEventSlim ()) {
				var waiter = (text, seen);
				lock (gate) {
					if (current.Contains (text))
						return true;
					waiters.Add (waiter);
				}
				try {
					return seen.Wait (timeout);
				} finally {
					lock (gate)
						waiters.Remove (waiter);
				}
			}
		}

		// Writes a message line (a command echo or a command's complaint) between screens.
		internal static void Print (string message)
		{
			lock (gate) {
				Output.WriteLine (message);
				Output.Flush ();
			}
		}

		// Adds the non-empty lines of a text.
		internal static void AddText (List<string> lines, string text)
		{
			if (string.IsNullOrEmpty (text))
				return;
			foreach (var line in text.Replace ("\r", "").Replace ('\u2028', '\n').Replace ('\u2029', '\n').Split ('\n'))
				if (line.Trim ().Length > 0)
					lines.Add (line.TrimEnd ());
		}

		internal static string OneLine (string text) => (text ?? "").Replace ("\r", "").Replace ('\n', ' ');
	}
}
