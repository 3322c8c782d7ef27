/*
 * Holds an update option's trimmed, required identifier and name plus mutable selection flags, and
 * loads its product icon on each read, substituting a placeholder when loading fails.
 */
using System;

using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer
{
	public class UpdateSelectionOption
	{
		public string Id { get; private set; }
		public string Name { get; private set; }
		public string IconBaseName { get; set; }
		public bool Selected { get; set; }
		public bool AlreadyInstalled { get; set; }

		protected string ProductIconName {
			get {
				// A null IconBaseName still yields "_product", since string concatenation treats
				// null as empty.
				return IconBaseName + "_product";
			}
		}

		public IImageResource ProductIcon {
			get {
				var icon = Utilities.ImageResourceProvider.Load (ProductIconName);
				// Covers both a missing resource and a resource whose image object did not load.
				if (icon == null || icon.ImageObject == null)
					icon = Utilities.ImageResourceProvider.Load ("missingimage_product");
				return icon;
			}
		}

		public UpdateSelectionOption (string id, string name)
		{
			Id = EnsureNonEmpty (nameof (id), id);
			Name = EnsureNonEmpty (nameof (name), name);
		}

		string EnsureNonEmpty (string name, string value)
		{
			value = value.SafeTrim ();
			// An empty result throws ArgumentNullException named after the constructor parameter,
			// so no option exists without an Id and a Name.
			if (string.IsNullOrEmpty (value))
				throw new ArgumentNullException (name);
			return value;
		}
	}
}
