/*
 * Wraps a list so that every member goes through one lock object, the syncRoot. Public members
 * take the lock and delegate to the wrapped list. Writes go through the virtual InsertItem,
 * RemoveItem, SetItem and ClearItems, which take the lock and then call the NoLock variants, so a
 * subclass can override either layer. The non-generic IList members check or convert object
 * arguments against T before delegating. Outside code can join the same lock through
 * ICollection.SyncRoot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Xamarin.Web.Installer
{
	[Serializable]
	[DebuggerDisplay ("Count={Count}")]
	[ComVisible (false)]
	public class SynchronizedCollection<T> : IList<T>, IList {
		private IList<T> list;
		private object syncRoot;

		public SynchronizedCollection ()
		{
			IList<T> list = new List<T>();
			// Shares the List's own SyncRoot, so code that locks on that object and this wrapper
			// use the same lock.
			this.syncRoot = ((ICollection)list).SyncRoot;
			this.list = list;
		}

		public SynchronizedCollection (IList<T> list)
		{
			if (list == null) {
				throw new ArgumentNullException("list");
			}

			this.list = list;
			var collection = list as ICollection;
			// A list without ICollection gets a private lock object, which other holders of the
			// same list do not share.
			this.syncRoot = (collection != null) ? collection.SyncRoot : new Object();
		}

		public void Add (T item)
		{
			lock (this.syncRoot) {
				// Count is read and the insert is made under one lock, so the append index stays
				// current; InsertItem re-enters the same Monitor lock, which is allowed.
				int index = this.list.Count;
				this.InsertItem(index, item);
			}
		}

		public void Clear ()
		{
			this.ClearItems ();
		}

		protected virtual void ClearItems ()
		{
			lock (this.syncRoot) {
				this.list.Clear ();
			}
		}

		public bool Contains (T item)
		{
			lock (this.syncRoot) {
				return this.list.Contains (item);
			}
		}

		public void CopyTo (T[] array, int index)
		{
			lock (this.syncRoot) {
				this.list.CopyTo (array, index);
			}
		}

		public IEnumerator<T> GetEnumerator ()
		{
			// The lock covers only fetching the enumerator, not the iteration that follows;
			// ToArray gives a copy taken under the lock.
			lock (this.syncRoot) {
				return this.list.GetEnumerator ();
			}
		}

		public int IndexOf (T item)
		{
			lock (this.syncRoot) {
				return this.list.IndexOf (item);
			}
		}

		public void Insert (int index, T item)
		{
			this.InsertItem (index, item);
		}

		protected virtual void InsertItem (int index, T item)
		{
			lock (this.syncRoot) {
				this.InsertItemNoLock (index, item);
			}
		}

		/// <summary>
		/// Callers must already hold syncRoot, so overrides of this method run inside the lock.
		/// </summary>
		protected virtual void InsertItemNoLock (int index, T item)
		{
			this.list.Insert (index, item);
		}

		protected IList<T> Items {
			get {
				return this.list;
			}
		}

		public bool Remove (T item)
		{
			// Returns false without touching the list when the item is absent; only the first
			// equal item is removed. Lookup and removal hold the lock together.
			lock (this.syncRoot) {
				int index = this.IndexOf (item);
				if (index == -1) {
					return false;
				}

				this.RemoveItem (index);
				return true;
			}
		}

		public void RemoveAt (int index)
		{
			this.RemoveItem (index);
		}

		protected virtual void RemoveItem (int index)
		{
			lock (this.syncRoot) {
				this.RemoveItemNoLock (index);
			}
		}

		protected virtual void RemoveItemNoLock (int index)
		{
			this.list.RemoveAt (index);
		}

		public int Count {
			get {
				lock (this.syncRoot) {
					return this.list.Count;
				}
			}
		}

		public T this [int index] {
			get {
				lock (this.syncRoot) {
					return this.list [index];
				}
			}
			set {
				this.SetItem (index, value);
			}
		}

		bool ICollection<T>.IsReadOnly {
			get {
				lock (this.syncRoot) {
					return this.list.IsReadOnly;
				}
			}
		}

		protected virtual void SetItem (int index, T item)
		{
			lock (this.syncRoot) {
				this.SetItemNoLock (index, item);
			}
		}

		protected virtual void SetItemNoLock (int index, T item)
		{
			this.list [index] = item;
		}
		
		public virtual T[] ToArray ()
		{
			T[] localList;
			lock (this.syncRoot) {
				int count = this.list.Count;
				// An empty list returns a fresh zero-length array; otherwise the contents are
				// copied under the lock, so the result is a snapshot that later writes don't
				// affect.
				if (count == 0) {
					return new T[0];
				}
				localList = new T[count];
				this.list.CopyTo (localList, 0);
			}
			
			return localList;
		}

		internal static bool IsValidItem (object item)
		{
			// Null counts as valid only for reference types: for T = int, null fails, while for T
			// = string it passes.
			return (item is T) || (item == null && !typeof(T).IsValueType);
		}

		internal static T ConvertItem (object item)
		{
			if (IsValidItem (item)) {
				return (T)item;
			}
			// Rejects objects of another type, and null when T is a value type.
			throw new ArgumentException("item");
		}

		internal static void CheckWritable (IList<T> list)
		{
			if (list.IsReadOnly) {
				throw new NotSupportedException();
			}
		}

		internal static bool IsSynchronized (IList<T> list)
		{
			var collection = list as ICollection;
			return collection != null && collection.IsSynchronized;
		}

		internal static bool IsFixedSize (IList<T> list)
		{
			var nonGenericList = list as IList;
			return nonGenericList != null && nonGenericList.IsFixedSize;
		}

		void ICollection.CopyTo (Array array, int index)
		{
			lock (this.syncRoot) {
				((ICollection)this.list).CopyTo (array, index);
			}
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			lock (this.syncRoot) {
				return ((IEnumerable<T>)this.list).GetEnumerator();
			}
		}

		int IList.Add (object value)
		{
			lock (this.syncRoot) {
				int index = this.list.Count;
				// The lock is already held, so this calls the NoLock step directly and returns the
				// index the item went to.
				InsertItemNoLock (index, ConvertItem (value));
				return index;
			}
		}
		
		bool IList.Contains (object value)
		{
			if (IsValidItem (value)) {
				lock (this.syncRoot) {
					return this.list.Contains ((T)value);
				}
			}
			return false;
		}

		int IList.IndexOf (object value)
		{
			if (IsValidItem (value)) {
				lock (this.syncRoot) {
					return this.list.IndexOf ((T)value);
				}
			}
			return -1;
		}

		void IList.Insert (int index, object value)
		{
			this.InsertItem (index, ConvertItem (value));
		}

		void IList.Remove (object value)
		{
			// Throws NotSupportedException up front for a read-only list.
			CheckWritable (this.list);
			this.Remove (ConvertItem (value));
		}

		bool ICollection.IsSynchronized {
			get {
				// Reported as true because every member takes the lock.
				return true;
			}
		}

		object ICollection.SyncRoot {
			get {
				return this.syncRoot;
			}
		}

		bool IList.IsFixedSize {
			get {
				return IsFixedSize (this.list);
			}
		}

		bool IList.IsReadOnly {
			get {
				lock (this.syncRoot) {
					return this.list.IsReadOnly;
				}
			}
		}

		object IList.this [int index] {
			get {
				lock (this.syncRoot) {
					return this.list [index];
				}
			}
			set {
				this.SetItem (index, ConvertItem (value));
			}
		}
	}
}
