// Stand-in of the macOS screen: the key window's visible views printed as text on stdout.
namespace AppKit
{
	static class TextScreen
	{
		static volatile bool dirty;

		// Marks the screen for a redraw after the running main-loop action.
		internal static void Invalidate () => dirty = true;
	}
}
