// Stand-in of the macOS Foundation framework (plain replacement, renders nothing): the base object and its attributes.
using System;

namespace Foundation
{
	[AttributeUsage (AttributeTargets.Class)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute () { }
		public RegisterAttribute (string name) { Name = name; }
		public RegisterAttribute (string name, bool isWrapper) { Name = name; IsWrapper = isWrapper; }
		public string Name { get; set; }
		public bool IsWrapper { get; set; }
	}

	[AttributeUsage (AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute () { }
		public ExportAttribute (string selector) { Selector = selector; }
		public string Selector { get; set; }
	}

	[AttributeUsage (AttributeTargets.Property)]
	public class OutletAttribute : Attribute
	{
		public OutletAttribute () { }
		public OutletAttribute (string name) { Name = name; }
		public string Name { get; set; }
	}

	[AttributeUsage (AttributeTargets.Method)]
	public class ActionAttribute : ExportAttribute
	{
		public ActionAttribute () { }
		public ActionAttribute (string selector) : base (selector) { }
	}

	public class NSCoder : NSObject
	{
	}

	public class NSObject : IDisposable
	{
		/// <summary>
		/// Handle stays IntPtr.Zero unless the (IntPtr) constructor sets it. The real NSObject ()
		/// creates a native object with a non-zero handle.
		/// </summary>
		public NSObject () { }
		public NSObject (IntPtr handle) { Handle = handle; }
		public NSObject (NSCoder coder) { }

		public IntPtr Handle { get; protected set; }

		public virtual void AwakeFromNib () { }

		public void InvokeOnMainThread (Action action) => MainLoop.Invoke (action);
		public void BeginInvokeOnMainThread (Action action) => MainLoop.Post (action);
		public static void InvokeInBackground (Action action) => System.Threading.Tasks.Task.Run (action);

		// Wraps a plain value: strings as NSString, numbers as NSNumber, other values as NSValue.
		public static NSObject FromObject (object obj)
		{
			switch (obj) {
			case null: return null;
			case NSObject o: return o;
			case string s: return new NSString (s);
			case bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
				return new NSNumber (Convert.ToDouble (obj, System.Globalization.CultureInfo.InvariantCulture));
			default: return new NSValue (obj);
			}
		}

		// Key-value coding: sets the property named by the key ("alphaValue" -> AlphaValue), unwrapping NSValue/NSNumber.
		public virtual void SetValueForKey (NSObject value, NSString key)
		{
			var name = key.ToString ();
			// Any public writable property matches, exported or not, and a missing key throws
			// ArgumentException. Cocoa's key-value coding raises NSUnknownKeyException instead.
			var prop = GetType ().GetProperty (char.ToUpperInvariant (name [0]) + name.Substring (1)) ?? GetType ().GetProperty (name);
			if (prop == null || !prop.CanWrite)
				throw new ArgumentException ($"{GetType ().Name} is not key value coding-compliant for the key {name}.");
			object v = value is NSValue nv ? nv.Value : value;
			var type = prop.PropertyType;
			if (v != null && !type.IsInstanceOfType (v))
				v = type == typeof (CoreGraphics.nfloat) ? new CoreGraphics.nfloat (Convert.ToDouble (v)) : Convert.ChangeType (v, type);
			prop.SetValue (this, v);
		}

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		protected virtual void Dispose (bool disposing) { }
	}
}
