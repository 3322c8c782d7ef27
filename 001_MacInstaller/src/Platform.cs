/*
 * Holds installer-wide settings as static state: a product name with a fallback, a delegate that
 * builds interaction UI from a user-interaction state, and setup and cleanup hooks that take a
 * software item. Init starts the web service layer.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using AppKit;
using Foundation;
using Xamarin.Web.Installer;

namespace MacInstaller
{
	using Installer = Xamarin.Web.Installer.Installer;

	public static class Platform
	{
		private static string productName;

		static public Func<Installer.IUserInteractionState, Installer.InteractionUI> GetInteractionUI { get; set; }

		public static Action<Installer.ISoftwareItem> PostInstallationTasksSetupHandler { get; set; }
		public static Action<Installer.ISoftwareItem> PostInstallationTasksCleanupHandler { get; set; }

		/// <summary>
		/// An unset or empty name reads back as "Unnamed Product", even after "" has been stored.
		/// </summary>
		public static string ProductName {
			get {
				if (string.IsNullOrEmpty (productName)) {
					return "Unnamed Product";
				}

				return productName;
			}

			set { productName = value; }
		}

		public static void Init ()
		{
#pragma warning disable 0162
			MonoDevelop.Core.Web.WebService.Initialize ();
#pragma warning restore 0162
		}
	}
}
