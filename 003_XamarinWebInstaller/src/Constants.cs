/*
 * Shared installer constants: manifest and size file names, download and temp folder names,
 * product and option names, template keys for manual installation documents, Android defaults and
 * help links. Apart from the offline store path, which the static constructor sets once, and the
 * FWLink properties, which FWLink.Create builds on each read, every member is a compile-time
 * constant.
 */
using System;
using System.Reflection;
using Xamarin.Installer.AndroidSDK;

namespace Xamarin.Web.Installer
{
	public static class Constants
	{
		/// <summary>
		/// Runs before DefaultOfflineStorePath is first read; the constants are inlined by the
		/// compiler and never trigger it.
		/// </summary>
		static Constants ()
		{
			DefaultOfflineStorePath = "files";
		}

		/// <summary>
		/// The file name and the embedded resource name are separate constants with the same value,
		/// so either can change without the other.
		/// </summary>
		public const string InstallationManifestName                = "InstallationManifest.xml";
		public const string InstallationSizesName                   = "InstallationSizes.xml";

		public const string InstallationManifestResourceName        = "InstallationManifest.xml";
		public const string InstallationSizesResourceName           = "InstallationSizes.xml";

		public const string AddonsListName                          = "addons_list-2.xml";

		public const string UniversalManifestBaseUrl                = "Mac/Universal/";

		public const string XamarinInstallerDownloadsBaseUrl = "https://downloads.example/installer_assets/v3/";
		public const string BaseTempSubdirectoryName = "Universal";

		/// <summary>
		/// Because it is static readonly rather than const, its value is read at run time instead
		/// of being copied into referencing assemblies.
		/// </summary>
		public static readonly string	DefaultOfflineStorePath;

		public static class SelectionOptions
		{
			public const string XISDK     = "XISDK";
			public const string XASDK     = "XASDK";
		}

		public static class ProductNames
		{
			public const string Android         = "Xamarin.Android";
			public const string MonoTouch       = "Xamarin.iOS";
			public const string MonoTouchForVS  = "Xamarin.iOS for Visual Studio";
			public const string XamarinForVS    = "Xamarin";
			public const string UniversalInstaller = "Xamarin";
		}

		public static class Interactions {
			public const int AndroidSelectSdk   = 1;
			public const int MfAKillVS          = 2;
		}

		public static class ManualInstructionsDefaults
		{
			public const string NotAvailableHTML = @"
<html>
<head><title>Manual installation instructions not available</title></head>
<body>
<p>We apologize but manual installation instructions cannot be generated at this point.</p>
</body>
";
		}

		/// <summary>
		/// Every member here holds a string equal to its own name, and so do the condition,
		/// executable and common variable classes below.
		/// </summary>
		public static class AndroidManualInstallationDocVariables
		{
			public const string TargetDir               = "TargetDir";
			public const string Platforms               = "Platforms";
			public const string NDKTargetDir			= "NDKTargetDir";
			public const string NDKUrl					= "NDKUrl";
			public const string NDKVersion				= "NDKVersion";
		}

		public static class AndroidManualInstallationDocConditions
		{
			public const string TargetDirIsLibrary      = "TargetDirIsLibrary";
			public const string NDKTargetDirIsLibrary   = "NDKTargetDirIsLibrary";
			public const string NeedMainSDK             = "NeedMainSDK";
			public const string NeedNDK					= "NeedNDK";
		}

		public static class AndroidManualInstallationDocExecutables
		{
			public const string SdkManager   = "SdkManager";
			public const string AvdManager   = "AvdManager";
		}

		public static class CommonManualInstallationDocVariables
		{
			public const string Name    = "Name";
			public const string Version = "Version";
			public const string Url     = "Url";
		}

		public static class CommonManualInstallationDocExecutables
		{
			public const string TerminalApp = "TerminalApp";
		}

		public static class Android
		{
			public const string DefaultTag = "default";
			public const AndroidSystemImageAbi DefaultABI = AndroidSystemImageAbi.ArmeAbi;
		}

		public const string NetworkAvailableCheckUrl = "http://microsoft.com";

		public static class FWLink
		{
			public static string PrivacyStatement {
				get { return Create ("824704"); }
			}

			public static string LicenseTerms {
				get { return Create ("847756"); }
			}

			public static string Documentation {
				get { return Create ("848438"); }
			}
			public static string Support {
				get { return Create ("847758"); }
			}

			public static string ThirdPartyNotices {
				get { return Create ("847760"); }
			}

			public static string ReleaseNotes {
				get { return Create ("847807"); }
			}

			public static string BugReport {
				get { return Create ("852416"); }
			}

			public static string HAXM {
				get { return Create ("852488"); }
			}

			public static string VSMacTour {
				get { return Create ("856590"); }
			}

			public static string ASPNetCore {
				get { return Create ("856488"); }
			}

			public static string UnityTools {
				get { return Create ("856489"); }
			}

			public static string XamarinAndroidManifest {
				get { return Create ("853506"); }
			}

			public static string XCode {
				get { return Create ("861702"); }
			}

			/// <summary>
			/// Any string that parses as a 32-bit integer is formatted into a forwarding link with
			/// that ID. Any other string is looked up by exact name as a public static property of
			/// FWLink, and that property's value is returned, so Create("Support") equals Support.
			/// Anything else throws ArgumentException with the input as the parameter name. Inputs
			/// such as "-5" or " 42" also parse and are inserted verbatim.
			/// </summary>
			public static string Create (string linkID)
			{
				int n;
				if (Int32.TryParse (linkID, out n))
					return string.Format ("https://go.microsoft.com/fwlink?linkid={0}", linkID);

				var p = typeof (FWLink).GetProperty (linkID, BindingFlags.Static | BindingFlags.Public);
				if (p != null)
					return (string)p.GetValue (null);

				throw new ArgumentException (string.Format ("Invalid LinkID '{0}'", linkID), linkID);
			}
		}

		public const string NETCore = "https://www.microsoft.com/net/core";

		public const string UniversalManifestBaseUrlSuffix = "";

		public const string PlatformName = "Mac";

		public const string MSBuildAndroidRoot = "Android";

		public const bool UsesAnalytics = false;

		public const string MonoTouchHeadlessFlagFile   = "/tmp/MONOTOUCH_HEADLESS_INSTALL";
		public const string MonoAndroidHeadlessFlagFile = "/tmp/MONODROID_HEADLESS_INSTALL";

		public const string ProductName = "Visual Studio for Mac";

		public const string MSBuildVendorRoot = "Xamarin";
	}
}
