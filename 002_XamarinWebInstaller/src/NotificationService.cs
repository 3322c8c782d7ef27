/*
 * Keeps notification items in one process-wide list and turns their change events into Updated
 * events for the UI. Add subscribes to an item's Changed event and puts the item at the front, so
 * index 0 holds the newest item still present; Remove only drops it from the list. Progress
 * changes from any item share one stopwatch and pass at most once per second. Status changes pass
 * only from the newest item. Each forwarded event carries a copy of the item's values taken at
 * that moment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Xamarin.Web.Installer
{
	public class NotificationService
	{
		/// <summary>
		/// Minimum gap in milliseconds between forwarded progress updates.
		/// </summary>
		const int NotificationThrottlingInterval = 1000;
		static object itemsLock = new object ();

		static NotificationService instance;
		public static NotificationService Instance {
			get {
				if (instance == null)
					instance = new NotificationService ();
				return instance;
			}
		}

		List<NotificationItem> items;
		Stopwatch watch;

		NotificationService ()
		{
			items = new List<NotificationItem> ();
			watch = new Stopwatch ();
			watch.Start ();
		}

		internal void Add (NotificationItem item)
		{
			if (item == null)
				throw new ArgumentNullException (nameof (item));

			lock (itemsLock) {
				if (items.Contains (item))
					return;
				item.Changed += ItemChanged;
				items.Insert (0, item);
			}
		}

		internal void Remove (NotificationItem item)
		{
			if (item == null)
				throw new ArgumentNullException (nameof (item));

			lock (itemsLock) {
				if (!items.Contains (item))
					return;
				item.Changed -= ItemChanged;
				items.Remove (item);
			}
		}

		public event EventHandler<NotificationUpdateEventArgs> Updated;

		void ItemChanged (object sender, NotificationItemChangedEventArgs args)
		{
			if (Updated == null)
				return;

			NotificationItem item;

			lock (itemsLock) {
				if (items.Count == 0)
					return;

				item = args.Item;

				switch (item.Kind) {
				case NotificationKind.Progress:
					// One stopwatch serves all items: a progress change at 400 ms is dropped, and
					// the next one at 1200 ms passes and restarts the count.
					if (watch.ElapsedMilliseconds < NotificationThrottlingInterval)
						return;
					watch.Restart ();
					break;
				case NotificationKind.Status:
					if (item != items [0])
						return;
					break;
				default:
					throw new InvalidOperationException ("Unsupported notification kind.");
				}
			}

			Updated (this, new NotificationUpdateEventArgs {
				ProgressMinimum = item.ProgressMinimum,
				ProgressMaximum = item.ProgressMaximum,
				ProgressValue = item.ProgressValue,
				Message = item.Message,
				Kind =  item.Kind
			});
		}
	}

	public class NotificationUpdateEventArgs : EventArgs
	{
		public double ProgressMinimum { get; internal set; }

		public double ProgressMaximum { get; internal set; }

		public double ProgressValue { get; internal set; }

		public string Message { get; internal set; }

		public NotificationKind Kind { get; internal set; }
	}
}
