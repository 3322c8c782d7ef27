using Foundation;

namespace MacInstaller
{
	partial class ExceptionViewController
	{
		[Outlet]
		AppKit.NSTextField ExceptionType { get; set; }

		[Outlet]
		AppKit.NSTextField ExceptionMessage { get; set; }

		[Outlet]
		AppKit.NSButton DiscloseStackTrace { get; set; }

		[Outlet]
		AppKit.NSTextView StackTraceTextView { get; set; }

		[Outlet]
		AppKit.NSScrollView StackTraceScrollView { get; set; }
	}
}
