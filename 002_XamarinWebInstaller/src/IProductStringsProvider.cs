/*
 * Supplies per-product strings: relative download URLs and embedded resource names for the
 * manifest and the sizes, plus the product and installer flavor names.
 */
namespace Xamarin.Web.Installer
{
	public interface IProductStringsProvider
	{
		string ManifestDownloadRelativeURL { get; }
		string SizesDownloadRelativeURL { get; }
		string ManifestResourceNamespace { get; }
		string SizesResourceName { get; }
		string ManifestResourceName { get; }
		string ProductName { get; }
		string InstallerFlavorName { get; }
	}
}
