/*
 * Owns the process-wide telemetry session. Its static constructor runs on the first use of
 * Analytics: it calls EnsureCurrentUserIsNotRoot, repairs Mono registry permissions if the
 * telemetry property-bag files there cannot be read, and then creates, opts in and starts the
 * default session. GetCookie later tags that session with a campaign id taken from the newest
 * matching installer disk image in the user's Downloads folder, and Stop disposes the session.
 */
using System;
using System.IO;
using System.Linq;

using AppKit;
using Xamarin.Installer.Common;
using Microsoft.VisualStudio.Telemetry;
using Mono.Unix.Native;

namespace Xamarin.Web.Installer
{
	public static class Analytics
	{
        /// <summary>
        /// Stays null if session creation throws, because that exception is only logged.
        /// </summary>
        public static readonly TelemetrySession session;

		static Analytics() {
			Utilities.EnsureCurrentUserIsNotRoot ();
			FixPermissions ();
			try {
				// Culture : null --> system culture - not important since there are no user content in AI
				session = TelemetryService.CreateAndGetDefaultSession (null, "AIF-00000000-0000-0000-0000-000000000000");
				session.IsOptedIn = true;
				session.Start ();
			} catch (Exception e) {
				Log.Exception ("Failed to generate a telemetry session", e);
			}
        }

        /// <summary>
        /// Checks two telemetry property-bag files under the Mono registry and, if either cannot be
        /// opened for reading, asks the user. It terminates when QuestionUser returns true;
        /// otherwise it runs a privileged recursive ownership and mode repair over the whole
        /// registry directory, and a failed repair is logged and shown in a critical alert before
        /// the app terminates.
        /// </summary>
        private static void FixPermissions ()
        {
            var registryDir = Path.Combine (Utilities.HomeDirectory, ".mono", "registry");
            var permissionsBrokenTestFiles = new string [] {
                Path.Combine(registryDir, "CurrentUser", "software", "microsoft", "visualstudio", "telemetry", "persistentpropertybag", "install_visual_studio", "values.xml"),
                Path.Combine(registryDir, "CurrentUser", "software", "microsoft", "visualstudio", "telemetry", "persistentpropertybag", "visualstudio", "values.xml"),
            };

            // ArePermissionsBroken returns false for files that do not exist, so a machine with no
            // registry files skips the prompt.
            if (permissionsBrokenTestFiles.Any (x => FilePermissionsHelper.ArePermissionsBroken (x))) {
                var userCanceledFix = Utilities.QuestionUser (
                    NSAlertStyle.Warning,
                    Mono.Unix.Catalog.GetString ("Incorrect Mono registry permissions"),
                    Mono.Unix.Catalog.GetString ("We won't be able to run the installer unless this is fixed. Do you want us to fix it for you?"),
                    Mono.Unix.Catalog.GetString ("Fix Permissions"),
                    Mono.Unix.Catalog.GetString ("Quit")
                );

                if (userCanceledFix) {
                    Log.Warning("User canceled Mono registry permissions fix");
                    NSRunningApplication.CurrentApplication.Terminate ();
                    return;
                }
                
                try 
                {
                    FilePermissionsHelper.FixPermissions(registryDir);
                } catch (Exception e) {
                    var title = "Could not fix Mono registry permissions";
                    var message = $"Please file a bug report: {Constants.FWLink.BugReport}";

                    Log.Error($"{title}: {e}");
                    Log.Info(message);

                    Utilities.InformUser(
                        NSAlertStyle.Critical,
                        Mono.Unix.Catalog.GetString(title),
                        $"{message}\nHere is the error details: {e}",
                        Mono.Unix.Catalog.GetString("Quit")
                    );

                    NSRunningApplication.CurrentApplication.Terminate ();
                }
            }
        }

		public static void Stop ()
        {
            session?.Dispose ();
		}
		
		/// <summary>
		/// Errors of any kind are caught and logged, so failing to find a campaign id never stops
		/// the installer.
		/// </summary>
		public static void GetCookie ()
		{
			try {
				var downloadsDirectory = Path.Combine (Utilities.HomeDirectory, "Downloads");
				// In the search pattern, ? matches any single character; matching entries are
				// ordered by last write time so the newest download wins when there are several.
				if (Directory.Exists (downloadsDirectory)) {
					// Find the most recent one
					var ourDmg = Directory.GetFileSystemEntries (downloadsDirectory, "VisualStudio?orMac*.dmg")
						.Select(x => new { Path = x, Info = new FileInfo(x) })
						.OrderByDescending(a => a.Info.LastWriteTime)
						.Select(a => a.Path)
						.FirstOrDefault ();

					if (ourDmg != null) {
						int indexOfCookie = ourDmg.IndexOf ("__", StringComparison.Ordinal);
						if (indexOfCookie != -1) {
							int cookieStart = indexOfCookie + 2;
							// Example: for a path ending in "__12.34.dmg", cookieStart points at
							// "1" and the computed length drops the last four characters, which
							// yields "12.34".
							int cookieEnd = ourDmg.Length - cookieStart - 4; // 4 = extension
							string cookie = ourDmg.Substring (cookieStart, cookieEnd);

							// Analytics: only take the cookie if it matches a google analytics format (checks to protect from user filename changes)
							var cookieParts = cookie.Split ('.');
							// Only values with exactly two dot-separated integer parts are used; a
							// one-part value such as "12" is logged and ignored, while two
							// non-numeric parts such as "a.b" are dropped without a log line.
							if (cookieParts.Length == 2) {
								int dummyInt;
								if (int.TryParse (cookieParts [0], out dummyInt) && int.TryParse (cookieParts [1], out dummyInt)) {
									Log.Debug ("Cookie found: " + cookie);
									session.SetSharedProperty ("xamarininstaller/campaignid", cookie);
								}
							} else {
								Log.Debug (cookie + " is not in a google analytics format, ignoring");
							}
						} else {
							Log.Debug ("Dmg found, but no analytics data present in dmg name.");
						}
					} else {
						Log.Debug ("Could not find an installer dmg file in common location. No analytics data available.");
					}
				} else {
					Log.Debug ("No downloads directory detected on user machine.");
				}
			} catch (Exception e) {
				Log.Exception ("Failed to get analytics information from dmg", e);
			}
		}
    }
}
