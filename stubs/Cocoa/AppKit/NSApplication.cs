// Stand-in of the macOS AppKit framework (plain replacement, renders nothing): the application, its main loop, windows, modal sessions and termination.
using System;
using System.Collections.Generic;
using Foundation;

namespace AppKit
{
	public enum NSApplicationTerminateReply : ulong
	{
		Cancel = 0,
		Now = 1,
		Later = 2,
	}

	public enum NSRequestUserAttentionType : ulong
	{
		CriticalRequest = 0,
		InformationalRequest = 10,
	}

	public enum NSModalResponse : long
	{
		OK = 1,
		Cancel = 0,
		Stop = -1000,
		Abort = -1001,
		Continue = -1002,
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching (NSNotification notification) { }
		public virtual void WillTerminate (NSNotification notification) { }
		public virtual NSApplicationTerminateReply ApplicationShouldTerminate (NSApplication sender) => NSApplicationTerminateReply.Now;
		public virtual bool ApplicationShouldTerminateAfterLastWindowClosed (NSApplication sender) => false;
	}

	// Main runs the delegate's DidFinishLaunching, then the main loop (with the text screen and the
	// typed commands) until Terminate.
	public class NSApplication : NSResponder
	{
		static NSApplication shared;

		readonly List<NSWindow> windows = new List<NSWindow> ();
		readonly List<ModalSession> modals = new List<ModalSession> ();
		bool terminated;

		sealed class ModalSession
		{
			public NSWindow Window;
			public nint? Response;
		}

		NSApplication () { }

		public static NSApplication SharedApplication => shared ??= new NSApplication ();

		public NSApplicationDelegate Delegate { get; set; }

		public NSWindow KeyWindow => windows.Count > 0 ? windows [windows.Count - 1] : null;
		public NSWindow MainWindow => KeyWindow;
		public NSWindow ModalWindow => modals.Count > 0 ? modals [modals.Count - 1].Window : null;
		public NSWindow [] Windows => windows.ToArray ();
		internal List<NSWindow> VisibleWindows => windows;
		internal IEnumerable<NSWindow> ModalWindows {
			get {
				foreach (var m in modals)
					yield return m.Window;
			}
		}

		// Where clicks and typing go: the innermost modal window, else the key window's front sheet.
		internal NSWindow InputWindow => ModalWindow ?? KeyWindow?.Front;

		public static void Init ()
		{
			MainLoop.Attach ();
			_ = SharedApplication;
		}

		public static void Main (string [] args)
		{
			MainLoop.Attach ();
			var app = SharedApplication;
			MainLoop.AfterAction = TextScreen.Update;
			app.Delegate?.DidFinishLaunching (new NSNotification ("NSApplicationDidFinishLaunchingNotification", app));
			TextScreen.Update ();
			CommandReader.Start (Console.In);
			MainLoop.Run ();
			TextScreen.Update ();
		}

		internal void OrderFront (NSWindow window)
		{
			windows.Remove (window);
			windows.Add (window);
			TextScreen.Invalidate ();
		}

		internal void OrderOut (NSWindow window, bool closing = false)
		{
			if (!windows.Remove (window))
				return;
			TextScreen.Invalidate ();
			if (closing && windows.Count == 0 && Delegate != null && Delegate.ApplicationShouldTerminateAfterLastWindowClosed (this))
				Terminate (this);
		}

		// Shows the window over all others and runs a nested main loop until StopModal; returns the stop code.
		public nint RunModalForWindow (NSWindow theWindow)
		{
			var session = new ModalSession { Window = theWindow };
			modals.Add (session);
			TextScreen.Invalidate ();
			TextScreen.Update ();
			try {
				MainLoop.Run (() => session.Response != null);
			} finally {
				modals.Remove (session);
				TextScreen.Invalidate ();
			}
			return session.Response ?? (nint) (long) NSModalResponse.Abort;
		}

		public void StopModal () => StopModalWithCode ((nint) (long) NSModalResponse.Stop);

		public void StopModalWithCode (nint returnCode)
		{
			if (modals.Count == 0)
				return;
			modals [modals.Count - 1].Response = returnCode;
			MainLoop.Wake ();
		}

		public void AbortModal () => StopModalWithCode ((nint) (long) NSModalResponse.Abort);

		public nint RequestUserAttention (NSRequestUserAttentionType requestType) => 0;

		// Asks the delegate (which may ask the user); unless it cancels, the program ends.
		public void Terminate (NSObject sender)
		{
			if (terminated)
				return;
			var reply = Delegate?.ApplicationShouldTerminate (this) ?? NSApplicationTerminateReply.Now;
			if (reply != NSApplicationTerminateReply.Now)
				return;
			Exit ();
		}

		// Ends without asking: the delegate's WillTerminate, then every running loop stops and Main returns.
		internal void Exit ()
		{
			if (terminated)
				return;
			terminated = true;
			try {
				Delegate?.WillTerminate (new NSNotification ("NSApplicationWillTerminateNotification", this));
			} finally {
				MainLoop.StopAll ();
			}
		}
	}
}
