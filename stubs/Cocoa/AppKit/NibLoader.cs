// Stand-in of the macOS nib loading: reads Name.xib (Interface Builder XML) from the program's folder and builds its objects by reflection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	// Creates the nib's objects (customClass by [Register] name or type name), builds the view tree,
	// sets [Outlet] properties, wires controls to [Action]/[Export] selectors, then calls AwakeFromNib.
	internal static class NibLoader
	{
		const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		static readonly object gate = new object ();
		static Dictionary<string, Type> classes;

		static readonly Dictionary<string, Type> elementTypes = new Dictionary<string, Type> {
			["window"] = typeof (NSWindow),
			["view"] = typeof (NSView),
			["customView"] = typeof (NSView),
			["box"] = typeof (NSBox),
			["textField"] = typeof (NSTextField),
			["button"] = typeof (NSButton),
			["imageView"] = typeof (NSImageView),
			["progressIndicator"] = typeof (NSProgressIndicator),
			["scrollView"] = typeof (NSScrollView),
			["textView"] = typeof (NSTextView),
			["webView"] = typeof (WebKit.WebView),
			["comboBox"] = typeof (NSComboBox),
			["stackView"] = typeof (NSStackView),
			["customObject"] = typeof (NSObject),
		};

		// Loads name.xib from the main bundle with `owner` as File's Owner; returns the top-level objects.
		public static List<NSObject> Load (string name, NSObject owner)
		{
			var path = Path.Combine (NSBundle.MainBundle.ResourcePath, name + ".xib");
			if (!File.Exists (path))
				throw new InvalidOperationException ($"Could not load the nib '{name}': {path} does not exist.");
			var loader = new Loader (owner);
			var objects = XDocument.Load (path).Root?.Element ("objects");
			if (objects == null)
				throw new InvalidOperationException ($"The nib '{name}' has no <objects> element.");
			var topLevel = new List<NSObject> ();
			foreach (var e in objects.Elements ())
				topLevel.Add (loader.Create (e));
			loader.Connect ();
			foreach (var obj in loader.Created)
				obj.AwakeFromNib ();
			owner?.AwakeFromNib ();
			return topLevel;
		}

		// Sends the action `selector` to `target`: the method marked [Action]/[Export] with that selector.
		public static void Perform (NSObject target, string selector, NSObject sender)
		{
			for (var t = target.GetType (); t != null; t = t.BaseType) {
				foreach (var m in t.GetMethods (Members | BindingFlags.DeclaredOnly)) {
					if (m.GetCustomAttribute<ExportAttribute> ()?.Selector != selector)
						continue;
					var args = m.GetParameters ().Length == 0 ? null : new object [] { sender };
					m.Invoke (target, BindingFlags.DoNotWrapExceptions, null, args, CultureInfo.InvariantCulture);
					return;
				}
			}
			throw new InvalidOperationException ($"{target.GetType ().Name} does not respond to the selector {selector}");
		}

		// The class named in a nib: the one registered under that name, else a type of that name.
		internal static Type ResolveClass (string name)
		{
			lock (gate) {
				if (classes == null || !classes.ContainsKey (name))
					classes = ScanClasses ();
				return classes.TryGetValue (name, out var type) ? type : null;
			}
		}

		static Dictionary<string, Type> ScanClasses ()
		{
			var registered = new Dictionary<string, Type> ();
			var byName = new Dictionary<string, Type> ();
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies ()) {
				Type [] types;
				try {
					types = assembly.GetTypes ();
				} catch (ReflectionTypeLoadException e) {
					types = e.Types.Where (t => t != null).ToArray ();
				}
				foreach (var type in types) {
					if (!typeof (NSObject).IsAssignableFrom (type))
						continue;
					var reg = type.GetCustomAttribute<RegisterAttribute> (false);
					if (!string.IsNullOrEmpty (reg?.Name))
						registered [reg.Name] = type;
					byName.TryAdd (type.Name, type);
				}
			}
			foreach (var pair in byName)
				registered.TryAdd (pair.Key, pair.Value);
			return registered;
		}

		sealed class Loader
		{
			readonly NSObject owner;
			readonly Dictionary<string, NSObject> ids = new Dictionary<string, NSObject> ();
			readonly List<(NSObject source, XElement connection)> connections = new List<(NSObject, XElement)> ();

			public readonly List<NSObject> Created = new List<NSObject> ();

			public Loader (NSObject owner) { this.owner = owner; }

			public NSObject Create (XElement e)
			{
				var id = (string) e.Attribute ("id");
				NSObject obj;
				// Id -1 is Interface Builder's First Responder. It maps to null and is never
				// stored in ids, so an action whose target is -1 makes Find throw during Connect.
				// Cocoa instead sends such an action along the responder chain.
				if (id == "-2")
					obj = owner;
				else if (id == "-3")
					obj = NSApplication.SharedApplication;
				else if (id == "-1")
					obj = null;
				else {
					obj = Instantiate (TypeOf (e));
					Created.Add (obj);
				}
				if (id != null && obj != null)
					ids [id] = obj;
				if (obj != null)
					Configure (obj, e);
				return obj;
			}

			static Type TypeOf (XElement e)
			{
				var customClass = (string) e.Attribute ("customClass");
				if (!string.IsNullOrEmpty (customClass))
					return ResolveClass (customClass) ?? throw new InvalidOperationException ($"Unknown class {customClass} in nib");
				if (elementTypes.TryGetValue (e.Name.LocalName, out var type))
					return type;
				throw new InvalidOperationException ($"Unknown nib element <{e.Name.LocalName}>");
			}

			// The (IntPtr handle) constructor if the class has one (as for objects made by the runtime), else the default one.
			static NSObject Instantiate (Type type)
			{
				// The handle passed is always IntPtr.Zero, so objects built from a nib have no
				// native handle. The real runtime passes the handle of the object it unarchived.
				var ctor = type.GetConstructor (Members, null, new [] { typeof (IntPtr) }, null);
				if (ctor != null)
					return (NSObject) ctor.Invoke (BindingFlags.DoNotWrapExceptions, null, new object [] { IntPtr.Zero }, CultureInfo.InvariantCulture);
				return (NSObject) Activator.CreateInstance (type, true);
			}

			/// <summary>
			/// Only the attributes read here are applied. Frames, fonts, autoresizing masks and
			/// constraints in the xib are ignored, whereas real nib loading restores them.
			/// </summary>
			void Configure (NSObject obj, XElement e)
			{
				if (obj is NSView view && Yes (e, "hidden"))
					view.Hidden = true;
				if (obj is NSControl control && No (e, "enabled"))
					control.Enabled = false;
				if (obj is NSTextField field) {
					if (Yes (e, "editable"))
						field.Editable = true;
					if (e.Attribute ("stringValue") != null)
						field.StringValue = (string) e.Attribute ("stringValue");
					if (e.Attribute ("placeholderString") != null)
						field.PlaceholderString = (string) e.Attribute ("placeholderString");
				}
				if (obj is NSWindow window && e.Attribute ("title") != null)
					window.Title = (string) e.Attribute ("title");
				if (obj is NSBox box && e.Attribute ("title") != null) {
					box.Title = (string) e.Attribute ("title");
					box.TitlePosition = NSTitlePosition.AtTop;
				}
				if (obj is NSProgressIndicator progress) {
					progress.Indeterminate = Yes (e, "indeterminate");
					if (e.Attribute ("minValue") != null)
						progress.MinValue = Number (e, "minValue");
					if (e.Attribute ("maxValue") != null)
						progress.MaxValue = Number (e, "maxValue");
					if (e.Attribute ("doubleValue") != null)
						progress.DoubleValue = Number (e, "doubleValue");
				}
				if (obj is NSStackView stack)
					stack.Orientation = (string) e.Attribute ("orientation") == "horizontal" ? NSUserInterfaceLayoutOrientation.Horizontal : NSUserInterfaceLayoutOrientation.Vertical;

				foreach (var child in e.Elements ()) {
					switch (child.Name.LocalName) {
					case "subviews":
						foreach (var sub in child.Elements ()) {
							var subview = (NSView) Create (sub);
							if (obj is NSScrollView scroll && scroll.DocumentView == null)
								scroll.DocumentView = subview;
							else
								((NSView) obj).AddSubview (subview);
						}
						break;
					case "view" when (string) child.Attribute ("key") == "contentView":
						var content = (NSView) Create (child);
						if (obj is NSWindow w)
							w.ContentView = content;
						else if (obj is NSBox b)
							b.ContentView = content;
						break;
					case "buttonCell" when obj is NSButton button:
						var kind = (string) child.Attribute ("type");
						if (kind == "check")
							button.SetButtonType (NSButtonType.Switch);
						else if (kind == "radio")
							button.SetButtonType (NSButtonType.Radio);
						if (child.Attribute ("title") != null)
							button.Title = (string) child.Attribute ("title");
						if ((string) child.Attribute ("state") == "on")
							button.State = NSCellStateValue.On;
						if (No (child, "enabled"))
							button.Enabled = false;
						break;
					case "textFieldCell" when obj is NSTextField:
					case "comboBoxCell" when obj is NSTextField:
						var f = (NSTextField) obj;
						if (child.Attribute ("title") != null)
							f.StringValue = (string) child.Attribute ("title");
						if (child.Attribute ("placeholderString") != null)
							f.PlaceholderString = (string) child.Attribute ("placeholderString");
						if (Yes (child, "editable"))
							f.Editable = true;
						break;
					case "connections":
						foreach (var c in child.Elements ())
							connections.Add ((obj, c));
						break;
					}
				}
			}

			// Outlets first, then actions, once every object of the nib exists.
			public void Connect ()
			{
				foreach (var (source, c) in connections) {
					switch (c.Name.LocalName) {
					case "outlet":
						SetOutlet (source, (string) c.Attribute ("property"), Find ((string) c.Attribute ("destination")));
						break;
					case "action":
						if (source is NSControl control) {
							control.Target = Find ((string) c.Attribute ("target"));
							control.Action = new Selector ((string) c.Attribute ("selector"));
						}
						break;
					}
				}
			}

			NSObject Find (string id) =>
				id != null && ids.TryGetValue (id, out var obj) ? obj : throw new InvalidOperationException ($"The nib has no object with id {id}");

			static void SetOutlet (NSObject source, string name, NSObject value)
			{
				if (value is NSView view && view.OutletName == null)
					view.OutletName = name;
				if (source is NSViewController vc && name == "view") {
					vc.View = (NSView) value;
					return;
				}
				if (source is NSWindowController wc && name == "window") {
					wc.Window = (NSWindow) value;
					return;
				}
				// Any writable property with this name, or its capitalized form, is set, with or
				// without [Outlet]. A name given in [Outlet(name)] is not consulted. The real
				// bindings set an outlet through the setter registered for it.
				var upper = char.ToUpperInvariant (name [0]) + name.Substring (1);
				for (var t = source.GetType (); t != null; t = t.BaseType) {
					var prop = t.GetProperty (name, Members | BindingFlags.DeclaredOnly) ?? t.GetProperty (upper, Members | BindingFlags.DeclaredOnly);
					if (prop != null && prop.CanWrite) {
						prop.SetValue (source, value);
						return;
					}
				}
				throw new InvalidOperationException ($"{source.GetType ().Name} has no outlet {name}");
			}

			static bool Yes (XElement e, string attribute) => (string) e.Attribute (attribute) == "YES";
			static bool No (XElement e, string attribute) => (string) e.Attribute (attribute) == "NO";
			static double Number (XElement e, string attribute) => double.Parse ((string) e.Attribute (attribute), CultureInfo.InvariantCulture);
		}
	}
}
