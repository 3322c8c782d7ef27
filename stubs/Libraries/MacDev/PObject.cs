// Replacement of the outside macOS property-list library (small working stand-in): PObject and its containers, read through plist-cil.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Plist = Claunia.PropertyList;

namespace Xamarin.MacDev
{
	public enum PObjectContainerAction
	{
		Added,
		Changed,
		Removed,
		Cleared,
	}

	public abstract class PObject
	{
		/// <summary>
		/// Parses an XML, binary or text property list held in a string.
		/// </summary>
		public static PObject FromString (string text)
		{
			return FromPlist (Plist.PropertyListParser.Parse (Encoding.UTF8.GetBytes (text)));
		}

		internal static PObject FromPlist (Plist.NSObject o)
		{
			switch (o) {
			case null:
				return null;
			case Plist.NSDictionary d:
				var dict = new PDictionary ();
				foreach (KeyValuePair<string, Plist.NSObject> kvp in d)
					dict.items [kvp.Key] = FromPlist (kvp.Value);
				return dict;
			case Plist.NSArray a:
				var array = new PArray ();
				foreach (Plist.NSObject item in a)
					array.items.Add (FromPlist (item));
				return array;
			case Plist.NSString s:
				return new PString (s.Content);
			default:
				return new PValue (o.ToObject ());
			}
		}
	}

	public sealed class PDictionary : PObject, IEnumerable<KeyValuePair<string, PObject>>
	{
		internal readonly Dictionary<string, PObject> items = new Dictionary<string, PObject> (StringComparer.Ordinal);

		public static PDictionary FromFile (string fileName)
		{
			return FromPlist (Plist.PropertyListParser.Parse (new FileInfo (fileName))) as PDictionary;
		}

		/// <summary>
		/// True when the key is present and its value is of type <typeparamref name="T"/>.
		/// </summary>
		public bool TryGetValue<T> (string key, out T value) where T : PObject
		{
			items.TryGetValue (key, out PObject o);
			value = o as T;
			return value != null;
		}

		public IEnumerator<KeyValuePair<string, PObject>> GetEnumerator () => items.GetEnumerator ();

		IEnumerator IEnumerable.GetEnumerator () => GetEnumerator ();
	}

	public sealed class PArray : PObject, IEnumerable<PObject>
	{
		internal readonly List<PObject> items = new List<PObject> ();

		public IEnumerator<PObject> GetEnumerator () => items.GetEnumerator ();

		IEnumerator IEnumerable.GetEnumerator () => GetEnumerator ();
	}

	public sealed class PString : PObject
	{
		public string Value { get; }

		public PString (string value)
		{
			Value = value;
		}
	}

	/// <summary>
	/// Any other value (number, boolean, date, data), kept as its plain .NET object.
	/// </summary>
	public sealed class PValue : PObject
	{
		public object Value { get; }

		public PValue (object value)
		{
			Value = value;
		}
	}
}
