/*
 * Event data carrying the single notification item whose change is being announced; construction
 * rejects a null item.
 */
using System;

namespace Xamarin.Web.Installer
{
	class NotificationItemChangedEventArgs : EventArgs
	{
		public NotificationItem Item {
			get;
			private set;
		}

		public NotificationItemChangedEventArgs (NotificationItem item)
		{
			if (item == null)
				throw new ArgumentNullException (nameof (item));

			Item = item;
		}
	}
}
