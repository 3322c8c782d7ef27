/*
 * Holds fixed names, paths, flags and links for the installer. FWLink builds forwarding links from
 * numeric ids, or resolves a property name to its link.
 */
using System;

namespace Xamarin.Web.Installer
{
	public static class Constants
	{
		public static readonly string DefaultOfflineStorePath = "files";

		public static class FWLink
		{
			public static string PrivacyStatement {
				get { return FWLink.Create ("824704"); }
			}
			public static string LicenseTerms {
				get { return FWLink.Create ("847756"); }
			}
			public static string Documentation {
				get { return FWLink.Create ("848438"); }
			}
			public static string Support {
				get { return FWLink.Create ("847758"); }
			}
			public static string ThirdPartyNotices {
				get { return FWLink.Create ("847760"); }
			}
			public static string ReleaseNotes {
				get { return FWLink.Create ("847807"); }
			}
			public static string BugReport {
				get { return FWLink.Create ("852416"); }
			}
			public static string HAXM {
				get { return FWLink.Create ("852488"); }
			}
			public static string VSMacTour {
				get { return FWLink.Create ("856590"); }
			}
			public static string ASPNetCore {
				get { return FWLink.Create ("856488"); }
			}
			public static string UnityTools {
				get { return FWLink.Create ("856489"); }
			}
			public static string XamarinAndroidManifest {
				get { return FWLink.Create ("853506"); }
			}
			/// <summary>
			/// A numeric id is put into the forwarding URL as given. Any other text is looked up as
			/// a public static property of FWLink, so Create("Support") calls Create("847758") and
			/// returns that URL. Text that matches no property throws ArgumentException, and so
			/// does a numeric string too large for int. XCode is a field, not a property, so
			/// Create("XCode") throws too.
			/// </summary>
			public static string Create (string linkID)
			{
				if (int.TryParse (linkID, out int ignore)) {
					return string.Format ("https://go.microsoft.com/fwlink?linkid={0}", linkID);
				}
				System.Reflection.PropertyInfo linkIDGetter = typeof (FWLink).GetProperty (linkID, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
				if (linkIDGetter != null) {
					return (string)linkIDGetter.GetValue (null);
				}
				throw new ArgumentException (string.Format ("Invalid LinkID '{0}'", linkID), linkID);
			}

			/// <summary>
			/// Unlike the links above, this one is a mutable static field with a fixed App Store
			/// address, not built by Create.
			/// </summary>
			public static string XCode = "macappstore://itunes.apple.com/us/app/xcode/id497799835";
		}

		public static class Android
		{
			public const string DefaultTag = "default";
			/// <summary>
			/// This is the enum member whose value is zero.
			/// </summary>
			public const Xamarin.Installer.AndroidSDK.AndroidSystemImageAbi DefaultABI = default (Xamarin.Installer.AndroidSDK.AndroidSystemImageAbi);
		}

		public static class Interactions
		{
			/// <summary>
			/// These integers are ids that tell interaction kinds apart, so each must stay
			/// distinct.
			/// </summary>
			public const int AndroidSelectSdk = 1;
			/// <summary>
			/// Ask to kill visual studio?
			/// </summary>
			public const int MfAKillVS = 2;
		}

		public static class ProductNames
		{
			public const string Android = "Xamarin.Android";
			public const string MonoTouch = "Xamarin.iOS";
			public const string MonoTouchForVS = "Xamarin.iOS for Visual Studio";
		}

		public static class SelectionOptions
		{
			/// <summary>
			/// These are plain string keys, one per SDK selection.
			/// </summary>
			public const string XISDK = "XISDK";
			public const string XASDK = "XASDK";
		}

		public const string InstallationManifestName = "InstallationManifest.xml";
		public const string InstallationSizesName = "InstallationSizes.xml";
		public const string AddonsListName = "addons_list-2.xml";
		public const string InstallerDownloadsBaseUrl = "https://static.vendor-assets.example/installer_assets/v7-7/";
		public const string NETCore = "https://www.microsoft.com/net/core";
		public const string MSBuildAndroidRoot = "Android";

		public const string MonoTouchHeadlessFlagFile = "/tmp/MONOTOUCH_HEADLESS_INSTALL"; // The path to the flag file to override the native ui actions.
		public const string MonoAndroidHeadlessFlagFile = "/tmp/MONODROID_HEADLESS_INSTALL"; // The path to the flag file to override the native ui actions.

		/// <summary>
		/// Being const, this value is fixed at compile time in every assembly that reads it.
		/// </summary>
		public const bool UsesAnalytics = false;
		public const string ProductName = "Visual Studio for Mac";

		public const string MSBuildVendorRoot = "Xamarin";
	}
}
