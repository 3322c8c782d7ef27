/*
 * Carries one change event of a PObject container: what kind of action happened, under which key,
 * and the item before and after it.
 */
using System;

namespace Xamarin.MacDev
{
	public sealed class PObjectContainerEventArgs : EventArgs
	{
		/// <summary>
		/// Being internal, only this assembly can build these arguments, and the private setters
		/// keep each value fixed afterwards.
		/// </summary>
		internal PObjectContainerEventArgs (PObjectContainerAction action, string key, PObject oldItem, PObject newItem)
		{
			Action = action;
			Key = key;
			OldItem = oldItem;
			NewItem = newItem;
		}

		public PObjectContainerAction Action { get; private set; }
		public string Key { get; private set; }
		public PObject OldItem { get; private set; }
		public PObject NewItem { get; private set; }
	}
}
