/*
 * Supplies the values that XamarinIDEBase reads for Xamarin Studio: product name, icon base name,
 * server name, app bundle path and executable name.
 */
using System.Net.Http;

using Xamarin.Components.Ide.Web;

namespace Xamarin.Web.Installer.Installer
{
	public class MonoDevelopSoftwareItem : XamarinIDEBase
	{
		protected override string ProductName => "Xamarin Studio";
		protected override string IconBaseName => "icon-row-xs";
		public override string ShortServerName => "Xamarin";
		protected override string BasePath => "/Applications/Xamarin Studio.app";
		protected override string ExecutableName => "XamarinStudio";
	}
}
