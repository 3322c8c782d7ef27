/*
 * Holds one notice's progress range, value, message and kind. Changed is raised only when Notify
 * is called, not when a property is set. Progress defaults to 0 within 0 to 100.
 */
using System;

namespace Xamarin.Web.Installer
{
	class NotificationItem {
		public event EventHandler<NotificationItemChangedEventArgs> Changed;

		public double ProgressMinimum { get; set; }
		public double ProgressMaximum { get; set; }
		public double ProgressValue { get; set; }
		public string Message { get; set; }
		public NotificationKind Kind { get; set; }

		public NotificationItem ()
		{
			ProgressMinimum = 0;
			ProgressMaximum = 100;
			ProgressValue = 0;
		}

		public void Notify ()
		{
			if (Changed == null)
				return;

			Changed (this, new NotificationItemChangedEventArgs (this));
		}
	}
}
