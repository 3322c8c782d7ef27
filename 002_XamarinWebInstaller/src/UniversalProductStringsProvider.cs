/*
 * Supplies fixed file names for the installation manifest and sizes documents, plus a resource
 * namespace that depends on the platform passed in.
 */
using System;
using Mono.Unix;

namespace Xamarin.Web.Installer
{
	/// <summary>
	/// Provider of platform-agnostic strings.
	/// </summary>
	public class UniversalProductStringsProvider : IProductStringsProvider
	{
		public string ManifestDownloadRelativeURL { get; private set; }

		public string SizesDownloadRelativeURL { get; private set; }

		public string ManifestResourceNamespace { get; private set; }

		public string SizesResourceName { get { return "InstallationSizes.xml"; } }

		public string ManifestResourceName { get { return "InstallationManifest.xml"; } }

		/// <summary>
		/// Looked up through the Mono catalog on every read, so it follows the current translation.
		/// </summary>
		public string ProductName { get { return Catalog.GetString ("Visual Studio for Mac"); } }

		public string InstallerFlavorName { get { return "Universal"; } }

		public UniversalProductStringsProvider (PlatformID platform)
		{
			ManifestDownloadRelativeURL = "InstallationManifest.xml";
			SizesDownloadRelativeURL = "InstallationSizes.xml";
			// MacOSX and Unix share the Mac resources; every other PlatformID, Windows ones
			// included, gets the Windows namespace.
			switch (platform) {
			case PlatformID.MacOSX:
			case PlatformID.Unix:
				ManifestResourceNamespace = "MacInstaller.Resources";
				break;
			default:
				ManifestResourceNamespace = "WindowsInstaller.resources";
				break;
			}
		}
	}
}
