// Stand-in of the macOS AppKit framework (plain replacement, renders nothing): progress bars and spinners.
using System;
using System.Collections.Generic;
using Foundation;

namespace AppKit
{
	// A bar prints as `progress: 42%` (its value within min..max); a running spinner as `progress: busy`.
	public class NSProgressIndicator : NSView
	{
		double value, min, max = 100;
		bool indeterminate, animating;

		public NSProgressIndicator () { }
		public NSProgressIndicator (IntPtr handle) : base (handle) { }
		public NSProgressIndicator (NSCoder coder) : base (coder) { }

		public double DoubleValue {
			get => value;
			set { this.value = Math.Max (min, Math.Min (max, value)); Changed (); }
		}

		public double MinValue {
			get => min;
			set { min = value; Changed (); }
		}

		public double MaxValue {
			get => max;
			set { max = value; Changed (); }
		}

		public bool Indeterminate {
			get => indeterminate;
			set { indeterminate = value; Changed (); }
		}

		public bool UsesThreadedAnimation { get; set; }

		public void StartAnimation (NSObject sender)
		{
			animating = true;
			Changed ();
		}

		public void StopAnimation (NSObject sender)
		{
			animating = false;
			Changed ();
		}

		internal override void Render (List<string> lines)
		{
			if (indeterminate) {
				if (animating)
					lines.Add ("progress: busy");
				return;
			}
			var percent = max > min ? (value - min) * 100 / (max - min) : 0;
			lines.Add ($"progress: {Math.Round (percent)}%");
		}
	}
}
