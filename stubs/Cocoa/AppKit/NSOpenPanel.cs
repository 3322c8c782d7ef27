// Stand-in of the macOS AppKit framework (plain replacement, renders nothing): open panels as a typed path.
using System;
using System.IO;
using Foundation;

namespace AppKit
{
	public class NSSavePanel : NSWindow
	{
		public NSSavePanel () { }
		public NSSavePanel (IntPtr handle) : base (handle) { }

		public bool CanCreateDirectories { get; set; }
		public NSUrl DirectoryUrl { get; set; }
		public string Prompt { get; set; }
		public string Message { get; set; }
		public NSUrl Url { get; protected set; }
	}

	// RunModal shows `== Open ==` with a `path: [...]` field and Open/Cancel buttons: the user types
	// `set path <folder>` and `click Open`.
	public class NSOpenPanel : NSSavePanel
	{
		public NSOpenPanel () { }
		public NSOpenPanel (IntPtr handle) : base (handle) { }

		public static NSOpenPanel OpenPanel => new NSOpenPanel ();

		public bool CanChooseFiles { get; set; } = true;
		public bool CanChooseDirectories { get; set; }
		public bool AllowsMultipleSelection { get; set; }
		public NSUrl [] Urls { get; private set; } = new NSUrl [0];

		public nint RunModal ()
		{
			var app = NSApplication.SharedApplication;
			var content = new NSView ();
			var what = CanChooseDirectories ? (CanChooseFiles ? "a file or folder" : "a folder") : "a file";
			content.AddSubview (new NSTextField { StringValue = Message ?? $"Choose {what}:", Editable = false });
			var path = new NSTextField { StringValue = DirectoryUrl?.Path ?? "", OutletName = "path" };
			content.AddSubview (path);
			var open = new NSButton { Title = string.IsNullOrEmpty (Prompt) ? "Open" : Prompt };
			open.Activated += (sender, e) => app.StopModalWithCode ((nint) (long) NSModalResponse.OK);
			var cancel = new NSButton { Title = "Cancel" };
			cancel.Activated += (sender, e) => app.StopModalWithCode ((nint) (long) NSModalResponse.Cancel);
			content.AddSubview (open);
			content.AddSubview (cancel);
			if (string.IsNullOrEmpty (Title))
				Title = "Open";
			ContentView = content;
			var response = app.RunModalForWindow (this);
			ContentView = null;
			if (response == (nint) (long) NSModalResponse.OK && path.StringValue.Length > 0) {
				var full = Path.GetFullPath (path.StringValue);
				// Unlike AppKit, whose panel returns only items the user picked, the typed path
				// need not exist; it is resolved against the current directory, and only an
				// existing folder or a folder-only panel gives a directory URL.
				Url = new NSUrl (full, Directory.Exists (full) || CanChooseDirectories && !CanChooseFiles);
				Urls = new [] { Url };
			} else {
				Url = null;
				Urls = new NSUrl [0];
			}
			return response;
		}
	}
}
