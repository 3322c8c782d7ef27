/*
 * Event data for a software item's post-install state, status text, progress and changes in
 * detection result.
 */
using System;

namespace Xamarin.Web.Installer.Installer
{
	public class SoftwareItemPostInstallEventArgs : EventArgs
	{
		public SoftwareItemState State { get; set; }
	}

	public class SoftwareItemStatusUpdateEventArgs : EventArgs
	{
		public string StatusText { get; set; }
	}

	public sealed class SoftwareItemProgressUpdateEventArgs : EventArgs
	{
		private bool start;
		private bool end;

		/// <summary>
		/// The setters are internal, so only this assembly fills in progress data.
		/// </summary>
		public double ProgressPercentage { get; internal set; }

		/// <summary>
		/// Setting Start to true clears End, and setting End to true clears Start, so the two are
		/// never true together. Setting either one to false leaves the other unchanged.
		/// </summary>
		public bool Start
		{
			get
			{
				return start;
			}

			internal set
			{
				start = value;
				if (start)
					end = false;
			}
		}

		public bool End
		{ 
			get
			{
				return end;
			}

			internal set
			{
				end = value;
				if (end)
					start = false;
			}
		}

		public double Min { get; internal set; }

		public double Max { get; internal set; }

		/// <summary>
		/// Defaults to a range of 0 to 100 with progress at 0.
		/// </summary>
		public SoftwareItemProgressUpdateEventArgs ()
		{
			ProgressPercentage = 0;
			Min = 0;
			Max = 100;
		}
	}

	public class SoftwareItemDetectionResultChangeEventArgs : EventArgs
	{
		public SoftwareItemDetectionResult DetectionResult { get; set; }
		public ISoftwareItem SoftwareItem { get; set; }
	}
	
}
