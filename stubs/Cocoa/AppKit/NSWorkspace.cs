// Stand-in of the macOS AppKit framework (plain replacement): the workspace opens nothing; the text screen shows `opened: <url>`.
using Foundation;

namespace AppKit
{
	public class NSWorkspace : NSObject
	{
		public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace ();

		public bool OpenUrl (NSUrl url)
		{
			TextScreen.Opened (url?.ToString ());
			return true;
		}

		public bool OpenFile (string fullPath)
		{
			TextScreen.Opened (fullPath);
			return true;
		}
	}
}
