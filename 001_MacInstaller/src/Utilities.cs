/*
 * Extends the library's installer utilities with macOS startup, fatal-error reporting, shutdown
 * and environment helpers. InitializeUI must run before ProcessUnhandledException, because the
 * alert view comes from the factory it stores. ShutdownInstaller reads the shared
 * InstallationState singleton to log the final status, stops background work and logging, then
 * cleans up unfinished items. IsXcodeRequired compares detected Xcode copies against the highest
 * version that the relevant items demand.
 */
using MonoDevelop.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer.Reporting;

namespace MacInstaller
{
	public class Utilities : Xamarin.Web.Installer.Utilities
	{
		static Func<Exception, NSViewController> createExceptionViewController;

		public Utilities ()
		{
		}

		public static void InitializeUI (Func<Exception, NSViewController> exceptionViewCreator)
		{
			if (exceptionViewCreator == null)
				throw new ArgumentNullException (nameof (exceptionViewCreator));

			createExceptionViewController = exceptionViewCreator;
		}

		/// <summary>
		/// RunModal blocks until the user clicks OK, so the app terminates only after the critical
		/// alert showing the exception is dismissed.
		/// </summary>
		public static void ProcessUnhandledException (Exception ex, string info = null)
		{
			var vc = createExceptionViewController (ex);
			Log.Exception ("Unhandled exception has been caught.", ex);

			var alert = new NSAlert {
				AccessoryView = vc.View,
				AlertStyle = NSAlertStyle.Critical,
				MessageText = Mono.Unix.Catalog.GetString ("Unhandled exception has been caught."),
				InformativeText = Mono.Unix.Catalog.GetString ("Detailed exception information is shown below. Clicking the OK button will terminate the application."),
				ShowsHelp = false,
				ShowsSuppressionButton = false,
			};

			alert.RunModal ();
			NSRunningApplication.CurrentApplication.Terminate ();
		}

		public static void OpenUrlInDefaultBrowser (string url)
		{
			NSWorkspace.SharedWorkspace.OpenUrl (new NSUrl (url));
		}

		public static void InitializeInstaller ()
		{
			try {
				// Replaces the user data path with a placeholder in logs; any exception is
				// swallowed so that initialization still proceeds.
				Log.AnonymizationMappings.TryAdd (UserApplicationDataPath, "<USER_HOME>");
			}catch { }

			InitializeInstallerCommon ();
		}

		public static void ShutdownInstaller ()
		{
			var installState = InstallationState.Instance;
			Log.Info ("Done. All steps{0} completed. Failure: {1}; Status: {2}", installState.AllStepsCompleted ? string.Empty : " not", installState.Failure, installState.Status);

			// A failure is logged as Failure whatever the stored status is. An incomplete run then
			// adds an Aborted entry flagged as abort or interrupt. Every run ends with Done, and
			// all of these are logged before the writers quit.
			if (installState.Failure) {
				Utilities.LogStatus (InstallationStatus.Failed, installState.FailureCause, ex: null, storeInGlobalState: false);
			} else {
				Utilities.LogStatus (installState.Status, installState.FailureCause, ex: null, storeInGlobalState: false);
			}

			if (!installState.AllStepsCompleted) {
				Utilities.LogStatus (InstallationStatus.AbortedByUser, InstallationFailureCause.None, ex: null, storeInGlobalState: true);
			}

			Utilities.LogStatus (InstallationStatus.Completed, installState.FailureCause, ex: null, storeInGlobalState: false);

			Xamarin.Web.Installer.TasksManager.Instance.Stop ();
			Log.QuitWriters ();
			Thread.Sleep (150);

			Xamarin.Web.Installer.Analytics.Stop ();

			if (installState.SoftwareItems != null) {
				foreach (var kvp in installState.SoftwareItems) {
					var item = kvp.Value;
					// Only items that still needed installing and did not finish are cleaned up.
					if (item == null || !item.NeedsInstall || item.InstallationCompleted)
						continue;

					item.Cleanup ();
				}
			}
		}

		/// <summary>
		/// Items whose Info isn't an UpdateInfo, or whose version string doesn't parse, yield null,
		/// and Max skips nulls. Example: "9.0", "10.1" and "abc" give 10.1; if nothing parses, the
		/// result is null.
		/// </summary>
		public static Version GetMinimumRequiredXcodeVersion (IEnumerable<ISoftwareItem> componentsRequireXcode)
		{
			return componentsRequireXcode
				.Select (item => {
					var updateInfo = item.Info as UpdateInfo;
					Version.TryParse (updateInfo?.RequiredXcodeVersion, out Version minimumXcode);
					return new KeyValuePair<ISoftwareItem, Version> (item, minimumXcode);
				})
				.Max (kvp => kvp.Value);
		}

		/// <summary>
		/// Appends each rooted line not already present, keeping the existing order, and matches
		/// entries by exact, case-sensitive comparison. A missing or blank file adds nothing.
		/// </summary>
		static void AppendMissingPathsFromFile (List<string> paths, string filePath)
		{
			if (!File.Exists (filePath))
				return;

			var text = File.ReadAllText (filePath);

			if (string.IsNullOrWhiteSpace (text))
				return;

			IEnumerable<string> linesToCheck = text.Split (new string [] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

			// ignore paths that are not rooted
			linesToCheck = linesToCheck.Where (Path.IsPathRooted);

			foreach (var path in linesToCheck) {
				if (!paths.Contains (path)) {
					paths.Add (path);
				}
			}
		}

		/// <summary>
		/// Resulting order: the current PATH entries, then new ones from /etc/paths, then from each
		/// file in /etc/paths.d, then Android platform-tools. Example: "/usr/bin:/bin" plus
		/// /etc/paths listing /usr/bin and /usr/local/bin gives "/usr/bin:/bin:/usr/local/bin" and
		/// then the Android folder. Only this process's environment changes.
		/// </summary>
		public static void AppendMissingPathsToPATH ()
		{
			var path = Environment.GetEnvironmentVariable ("PATH");
			var paths = path.Split (new char [] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries).ToList ();
			// read /etc/paths and the files in /etc/paths.d
			var filesToLookAt = new List<string> ();
			filesToLookAt.Add (Path.Combine (Path.DirectorySeparatorChar.ToString (), "etc", "paths"));

			var directoryToLookAt = Path.Combine (Path.DirectorySeparatorChar.ToString (), "etc", "paths.d");

			if (Directory.Exists (directoryToLookAt)) {
				foreach (var file in Directory.GetFiles (directoryToLookAt)) {
					filesToLookAt.Add (file);
				}
			}

			foreach (var file in filesToLookAt) {
				AppendMissingPathsFromFile (paths, file);
			}

			// also, in certain cases, the PATH might be set, but not contain the android path
			var androidPathToAdd = Path.Combine (
				Environment.GetFolderPath (Environment.SpecialFolder.Personal), 
				"Library",
				"Android",
				"sdk",
				"platform-tools");

			if (!paths.Contains (androidPathToAdd)) {
				paths.Add (androidPathToAdd);
			}

			// lastly set it

			path = String.Join (Path.PathSeparator.ToString (), paths.ToArray ());


			Environment.SetEnvironmentVariable ("PATH", path);
		}

		/// <summary>
		/// Maps value linearly from the range from1 to to1 onto the range from2 to to2,
		/// extrapolating outside it. Example: 5 in 0 to 10 becomes 50 in 0 to 100. Equal from1 and
		/// to1 give infinity or NaN.
		/// </summary>
		public static double Remap (double value, double from1, double to1, double from2, double to2)
		{
			return (value - from1) / (to1 - from1) * (to2 - from2) + from2;
		}

		public static async Task<XcodeRequirementStatus> IsXcodeRequired ()
		{
			// Reads RequiresXcode dynamically and keeps only items that are to be installed or are
			// already installed. This lazy query is evaluated again by Count and by
			// GetMinimumRequiredXcodeVersion.
			var softwareItemsRequireXcode = InstallationState.Instance.SoftwareItems.Values.Where (item => (bool)(item != null && ((dynamic)item.Info).RequiresXcode && (item.NeedsInstall || item.IsInstalled)));

			if (softwareItemsRequireXcode.Count () == 0)
				return XcodeRequirementStatus.NotRequired;

			var xcodes = await ListXcodeVersions ();

			// Xcode is required, but not installed
			if (xcodes == null || xcodes.Count () == 0) {
				Log.Info ("Xcode must be installed.");
				return XcodeRequirementStatus.IsNotInstalled;
			}

			// Example: a minimum of 9.0 with 8.3 and 10.1 installed gives NotRequired; with only
			// 8.3, it gives IsRequired.
			var minimumRequiredVersion = GetMinimumRequiredXcodeVersion (softwareItemsRequireXcode);

			// something went wrong while parsing versions, so ignore the requirement
			if (minimumRequiredVersion == null) {
				return XcodeRequirementStatus.NotRequired;
			}

			// if at least one xcode version is suitable
			return xcodes.Any (xcode => xcode.Version >= minimumRequiredVersion)
				? XcodeRequirementStatus.NotRequired
				: XcodeRequirementStatus.IsRequired;

		}

		/// <summary>
		/// Detection honours the installation's cancellation token. The log falls back to the raw
		/// version string when no parsed Version exists, and the list is returned unfiltered.
		/// </summary>
		static async Task<IList<XcodeFinder.XcodeInstance>> ListXcodeVersions ()
		{
			Log.Debug ("Starting Xcode detection");

			var discoverer = new XcodeFinder (InstallationState.Instance.CancellationToken);
			var instances = await discoverer.Run ();

			if (instances == null || instances.Count < 1) {
				Log.Info ("No Xcode detected.");
			} else {
				Log.Debug ("Detected the following Xcode versions");

				foreach (var xcode in instances) {
					if (xcode == null)
						continue;
					Log.Debug ($"{xcode.Path} (version {xcode.Version?.ToString () ?? xcode.OriginalVersion})");
				}
			}

			return instances;
		}
	}
}
