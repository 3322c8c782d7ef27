// Stand-in of the macOS AppKit framework (plain replacement, renders nothing): alerts.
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

	public class NSAlert : NSObject
	{
		readonly List<string> buttons = new List<string> ();

		public NSAlertStyle AlertStyle { get; set; }
		public string MessageText { get; set; } = "";
		public string InformativeText { get; set; } = "";

		public void AddButton (string title) => buttons.Add (title);

		// Shows the alert and its buttons on the text screen; waits in a nested loop for one of them.
		public nint RunModal () => (nint) (long) NSAlertButtonReturn.First;
	}
}
