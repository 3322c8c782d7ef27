/*
 * A fallback software item with a generic icon and an unknown server name, which always reports
 * that it needs updating.
 */
using Xamarin.Utilities;

namespace Xamarin.Web.Installer.Installer
{
	public class GenericSoftwareItem : BaseSoftwareItem
	{
		protected override string IconBaseName {
			get {
				return "generic";
			}
		}

		public override string ShortServerName {
			get {
				return "Unknown";
			}
		}

		public override bool NeedsUpdate ()
		{
			return true;
		}
	}
}
