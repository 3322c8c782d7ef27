// Stand-in of the macOS Foundation framework (plain replacement): dictionaries and boxed values.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Foundation
{
	public class NSDictionary : NSObject, IEnumerable<KeyValuePair<NSObject, NSObject>>
	{
		protected readonly Dictionary<NSObject, NSObject> items = new Dictionary<NSObject, NSObject> ();

		public NSDictionary () { }

		// Alternating keys and values: first key, first value, second key, second value, ...
		public NSDictionary (NSObject first, NSObject second, params NSObject [] args)
		{
			items [first] = second;
			for (int i = 0; i + 1 < args.Length; i += 2)
				items [args [i]] = args [i + 1];
		}

		public NSDictionary (NSDictionary other)
		{
			if (other != null)
				foreach (var pair in other.items)
					items [pair.Key] = pair.Value;
		}

		public static NSDictionary FromObjectAndKey (NSObject obj, NSObject key) => new NSDictionary (key, obj);
		public static NSDictionary FromDictionary (NSDictionary source) => new NSDictionary (source);

		public virtual NSObject this [NSObject key] {
			get => key != null && items.TryGetValue (key, out var v) ? v : null;
			set => throw new NotSupportedException ("NSDictionary is immutable");
		}

		public IEnumerator<KeyValuePair<NSObject, NSObject>> GetEnumerator () => items.GetEnumerator ();
		IEnumerator IEnumerable.GetEnumerator () => GetEnumerator ();
	}

	public class NSMutableDictionary : NSDictionary
	{
		public NSMutableDictionary () { }
		public NSMutableDictionary (NSDictionary other) : base (other) { }

		public void Add (NSObject key, NSObject value) => items [key] = value;

		public override NSObject this [NSObject key] {
			get => base [key];
			set => items [key] = value;
		}

		// Key-value coding on a dictionary sets the entry.
		public override void SetValueForKey (NSObject value, NSString key) => items [key] = value;
	}

	// A boxed plain value (a struct such as CGRect).
	public class NSValue : NSObject
	{
		internal NSValue (object value) { Value = value; }

		internal object Value { get; }

		public override string ToString () => Value?.ToString ();
	}

	public class NSNumber : NSValue
	{
		/// <summary>
		/// Every number is stored as a double, so an integer beyond 2^53 loses precision. The real
		/// NSNumber keeps the integer type it was made from.
		/// </summary>
		internal NSNumber (double value) : base (value) { }

		public static NSNumber FromFloat (float value) => new NSNumber (value);
	}
}
