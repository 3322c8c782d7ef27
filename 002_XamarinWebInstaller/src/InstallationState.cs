/*
 * Holds installer-wide state in a singleton that is created on first access to Instance. The
 * constructor registers software item types by generic name, reads the offline settings from the
 * app config, starts the elapsed-time stopwatch and subscribes to ErrorService so that posted
 * errors are stored and raised again here. SetInstallationPath writes manifest XML to a temporary
 * file and drops the cached lists. The next read of UpdateList or SoftwareItems runs EnsureLists,
 * which parses the Update elements into UpdateInfo and ISoftwareItem pairs and removes any items
 * that other entries disable. NumberOfInstallations then counts the selected items that still need
 * installing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Configuration;
using System.Diagnostics;
using System.Xml;
using System.Collections.Generic;
using System.Threading;

using Microsoft.VisualStudio.Telemetry;

using Xamarin.Installer.Common;
using Xamarin.Installer.PlatformTools;
using Xamarin.Installer.AndroidSDK;
using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer.Reporting;

namespace Xamarin.Web.Installer
{
	public sealed class InstallationState
	{
		/// <summary>
		/// Raised after a posted error has been stored in postedErrors; an exception thrown by a
		/// subscriber is logged and does not reach ErrorService.
		/// </summary>
		public event EventHandler<ErrorServiceErrorPostedEventArgs> ErrorPosted;

		object licenseItemsLock = new object ();

		// CancellationTokenSource and its token for asynchronous downloads
		public global::System.Threading.CancellationTokenSource CancellationTokenSource { get; private set; }
		public global::System.Threading.CancellationToken CancellationToken { get; private set; }

		public ErrorContext ErrorContext { get; set; }
		public string MonoDevelopPath { get; set; }
		public string MonoDevelopName { get; set; }

		// Set when the manifest is parsed into software items
		public bool ItemsLoaded { get; private set; }

		// Temporary copy of the manifest file
		public string InstallationListPath { get; private set; }
		
		public bool Failure { get; set; }
		public bool AllStepsCompleted { get; set; }

		public bool IgnoreDiskSpace { get; set; }
		public bool OfflineMode { get; private set; }
		public string OfflineStorePath { get; private set; }
		public bool OfflineBuildMode { get; set; }

		public InstallationSizes InstallationSizes { get; internal set; }

		/// <summary>
		/// Keys compare case-insensitively, because the constructor creates the dictionary with
		/// OrdinalIgnoreCase.
		/// </summary>
		public Dictionary <string, long> RequiredDiskSpace {
			get {
				return requiredDiskSpace;
			}
		}

		/// <summary>
		/// Reading this does not create the list, unlike UserInteractions; it is true only when at
		/// least one non-null entry reports IsVisible.
		/// </summary>
		public bool UserInteractionNeeded {
			get {
				if (userInteractions == null || userInteractions.Count == 0)
					return false;

				return userInteractions.Any (i => i != null && i.IsVisible ());
			}
		}

		public List <IUserInteractionState> UserInteractions {
			get {
				if (userInteractions == null)
					userInteractions = new List <IUserInteractionState> ();
				return userInteractions;
			}
		}

		public InstallationStatus Status {
			get {
				return installationStatus;
			}

			// Failed, AbortedByUser and UnhandledException set Failure; the other states leave it
			// as it is, so setting Successful afterwards does not clear an earlier failure.
			set {
				switch (value) {
					case InstallationStatus.Failed:
					case InstallationStatus.AbortedByUser:
					case InstallationStatus.UnhandledException:
						Failure = true;
						break;
					
					case InstallationStatus.InProgress:
					case InstallationStatus.Successful:
					case InstallationStatus.InvalidStatus:
					case InstallationStatus.Completed:
						break;
				}

				installationStatus = value;
			}
		}

		public InstallationFailureCause FailureCause { get; set; }
		public bool DownloadFailure { get; set; }
		public List <string> SummaryLines { get; private set; }

		public AggregateException DetectionException { get; set; }
		public bool DetectionComplete { get; set; }

		Dictionary <string, ulong> downloadSizes;
		Dictionary <string, ISoftwareItem> urlOwnerMap;

		// The number of software items which need to be installed and are selected for installation
		public uint NumberOfInstallations
		{
			// Counts only items that are already loaded; reading this does not trigger
			// EnsureLists, so it gives 0 until UpdateList or SoftwareItems has been read.
			get { return CalculateNumberOfInstallations (); }
		}

		public Dictionary <string, ulong> DownloadSizes {
			get {
				if (downloadSizes == null)
					downloadSizes = new Dictionary <string, ulong> (StringComparer.Ordinal);
				return downloadSizes;
			}
		}

		public Dictionary <string, ISoftwareItem> UrlOwnerMap {
			get {
				if (urlOwnerMap == null)
					urlOwnerMap = new Dictionary <string, ISoftwareItem> (StringComparer.Ordinal);
				return urlOwnerMap;
			}
		}

		public global::System.Collections.Generic.List<UpdateInfo> UpdateList {
			get {
				// The first read parses the manifest and throws InstallException when no manifest
				// file can be found.
				EnsureLists ();
				return updateList;
			}
		}

		public global::System.Collections.Generic.Dictionary<UpdateInfo, ISoftwareItem> SoftwareItems {
			get {
				EnsureLists ();
				return softwareItems;
			}
		}

		SynchronizedCollection <ErrorContext> postedErrors;
		public IList <ErrorContext> PostedErrors {
			get {
				if (postedErrors == null)
					return null;
				// Callers get a read-only wrapper, so errors are added only through
				// ErrorService_ErrorPosted; the null branch does not occur after the constructor
				// has run.
				return postedErrors.AsReadOnly ();
			}
		}

		Stopwatch duration;
		public double Duration {
			get {
				// Seconds since the singleton was created; the stopwatch is started in the
				// constructor and not stopped anywhere here.
				return duration.Elapsed.TotalSeconds;
			}
		}

		public string AbortedPageName { get; set; }

		List <UpdateInfo> updateList = null;
		List <IUserInteractionState> userInteractions = null;
		/// <summary>
		/// Maps manifest generic names, compared case-insensitively, to the concrete ISoftwareItem
		/// type that GetSoftwareItem instantiates.
		/// </summary>
		Dictionary <string, Type> softwareItemHandlers;
		Dictionary <UpdateInfo, ISoftwareItem> softwareItems = null;
		/// <summary>
		/// Generic name to the first loaded item with that name, compared ordinally; items disabled
		/// by other entries are removed from it.
		/// </summary>
		Dictionary <string, ISoftwareItem> softwareItemMap = null;
		Dictionary <string, long> requiredDiskSpace;

		volatile InstallationStatus installationStatus = InstallationStatus.InvalidStatus;

		static object instanceCreationLock = new object ();
		static InstallationState instance;
		/// <summary>
		/// Double-checked locking, so concurrent first calls still build only one instance and run
		/// the constructor's config reads and event subscription once.
		/// </summary>
		public static InstallationState Instance {
			get {
				if (instance == null)
					lock (instanceCreationLock) {
						if (instance == null)
							instance = new InstallationState ();
					}
				return instance;
			}
		}

		InstallationState ()
		{
			softwareItemHandlers = new Dictionary <string, Type> (StringComparer.OrdinalIgnoreCase) {
				{ "ASDK", typeof (AndroidSoftwareItem) },
				{ "XAndroid", typeof (MonoAndroidSdkSoftwareItem) },
				{ "HAXM", typeof (HAXMSoftwareItem) },
				{ "XProfiler", typeof (ProfilerSoftwareItem) },
				{ "XWorkbooks", typeof (WorkbooksSoftwareItem) },
				{ "XInspector", typeof (InspectorSoftwareItem) },
				{ "FirstRunContent", typeof (FirstRunContentSoftwareItem) },
			};

			// Platform code adds entries to the same table before any manifest is parsed.
			Utilities.RegisterPlatformSpecificSoftwareItemHandlers (softwareItemHandlers);

			requiredDiskSpace = new Dictionary <string, long> (StringComparer.OrdinalIgnoreCase);

			// Goes through the setter, which leaves Failure false for InProgress.
			Status = InstallationStatus.InProgress;
			FailureCause = InstallationFailureCause.Other;

			CancellationTokenSource = new System.Threading.CancellationTokenSource ();
			CancellationToken = CancellationTokenSource.Token;

			postedErrors = new SynchronizedCollection <ErrorContext> ();
			duration = new Stopwatch ();
			duration.Start ();

			string value = (ConfigurationManager.AppSettings ["OfflineMode"] ?? String.Empty).Trim ();
			if (String.IsNullOrEmpty (value))
				OfflineMode = false;
			else {
				bool b;

				// Only a value that Boolean.TryParse reads as true enables offline mode; "1" or
				// "yes" leaves it off.
				OfflineMode = Boolean.TryParse (value, out b) && b;
			}

			if (OfflineMode) {
				value = (ConfigurationManager.AppSettings ["OfflineStorePath"] ?? String.Empty).Trim ();
				if (String.IsNullOrEmpty (value)) {
					value = Constants.DefaultOfflineStorePath;

					// With no configured path, the default is resolved against the directory three
					// levels above the assembly's folder; an assembly in X/a/b/c resolves against
					// X.
					string baseDir = Path.GetDirectoryName (GetType ().Assembly.Location);
					baseDir = Path.Combine (baseDir, "..", "..", "..");
					value = Path.GetFullPath (Path.Combine (baseDir, value));
				}

				if (value.StartsWith ("file://", StringComparison.OrdinalIgnoreCase)) {
					Uri fileUri = new Uri (value);
					value = fileUri.LocalPath;
				}
				OfflineStorePath = value;
				Log.Debug ("Offline store path is {0}", OfflineStorePath);
			} else
				OfflineStorePath = String.Empty;

			ErrorService.Instance.ErrorPosted += ErrorService_ErrorPosted;
		}

		void ErrorService_ErrorPosted (object sender, ErrorServiceErrorPostedEventArgs e)
		{
			// Null contexts are neither stored nor forwarded to subscribers.
			if (e.Context == null)
				return;
			try {
				postedErrors.Add (e.Context);
			} catch (Exception ex) {
				Log.Exception ("Failed to store error in collection.", ex);
				// If storing fails, subscribers are not notified, so they see only errors that
				// PostedErrors also contains.
				return;
			}

			if (ErrorPosted == null)
				return;

			try {
				ErrorPosted (this, e);
			} catch (Exception ex) {
				Log.Exception ("Posted error handler failed.", ex);
			}
		}


		public ISoftwareItem GetSoftwareItemByGenericName (string name)
		{
			// Returns null until a manifest has been parsed, for a blank name, and for names whose
			// item was disabled; the trimmed name must match exactly, case included.
			if (softwareItemMap == null || softwareItemMap.Count == 0)
				return null;

			string key = (name ?? String.Empty).Trim ();
			if (String.IsNullOrEmpty (key))
				return null;

			ISoftwareItem ret;
			if (!softwareItemMap.TryGetValue (key, out ret))
				return null;

			return ret;
		}

		public void ClearPostedErrors ()
		{
			if (postedErrors == null || postedErrors.Count == 0)
				return;
			postedErrors.Clear ();
		}

		/// <summary>
		/// Cancels the current source and swaps in a fresh one; code holding the old token sees
		/// cancellation, so new work must read CancellationToken again.
		/// </summary>
		public void ResetCancellationToken ()
		{
			if (CancellationTokenSource == null)
				return;

			if (CancellationToken.CanBeCanceled)
				CancellationTokenSource.Cancel ();

			CancellationTokenSource = new System.Threading.CancellationTokenSource ();
			CancellationToken = CancellationTokenSource.Token;
		}

		public void SetInstallationPath (string xmlText, bool force = false)
		{
			// Without force, this is ignored once items are loaded; with force, empty XML is a
			// silent no-op instead of an error.
			if (!force && ItemsLoaded)
				return;

			if (String.IsNullOrEmpty (xmlText)) {
				if (!force)
					throw new InstallException (Resources.Xamarin_Web_Installer_Installer_InstallationState.CannotContinueWithoutManifest);
				return;
			}

			// GetTempFileName already creates an empty file; FileMode.Create truncates it before
			// writing.
			string tempFilePath = Path.GetTempFileName ();
			FileStream fs = null;
			try {
				fs = new FileStream (tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
			} catch (Exception ex) {
				throw new InstallException (Resources.Xamarin_Web_Installer_Installer_InstallationState.CannotWriteManifestToFile, ex);
			}

			try {
				using (StreamWriter writer = new StreamWriter (fs, Encoding.UTF8)) {
					writer.Write (xmlText);
					writer.Flush ();
				}
				// Set only after a complete write, so a failed write keeps the previous manifest
				// path.
				InstallationListPath = tempFilePath;
			} catch (Exception ex) {
				throw new InstallException (Resources.Xamarin_Web_Installer_Installer_InstallationState.CannotWriteManifestToFile, ex);
			}

			// Nulling the lists makes the next UpdateList or SoftwareItems read reparse the new
			// file; softwareItemMap and ItemsLoaded keep their old values until then.
			if (updateList != null) {
				updateList.Clear ();
				updateList = null;
			}

			if (softwareItems != null) {
				softwareItems.Clear ();
				softwareItems = null;
			}
		}

		uint CalculateNumberOfInstallations()
		{
			if (softwareItems == null || softwareItems.Count == 0)
				return 0;

			return (uint)softwareItems.Count (item => {
				ISoftwareItem si = item.Value;

				// An item is excluded when it is null, when it needs no install, or when it is
				// selectable but unselected (&& binds before ||); a non-selectable item that needs
				// installing always counts.
				if (si == null || !si.NeedsInstall || si.IsSelectable && !si.SelectedForInstallation)
					return false;

				return true;
			});
		}

		void EnsureLists ()
		{
			if (updateList != null)
				return;

			// Stays false if parsing throws, because it is set back to true only at the end.
			ItemsLoaded = false;
			Log.Info ("Determining list of software items to install.");
			string path = (InstallationListPath ?? String.Empty).Trim ();
			bool havePath = !String.IsNullOrEmpty (path);
			// When a path is set but its file is missing, the embedded manifest is tried; it
			// counts as recovered only if the file it was written to exists, and any exception
			// from the fallback is swallowed.
			if (!havePath || !File.Exists (path)) {
				bool patchedUpMissingFile = false;

				if (havePath) {
					try {
						Log.Info ("Manifest file not found. Retrieving the embedded copy.");
						Utilities.FallBackToEmbeddedManifest (this);
						path = (InstallationListPath ?? String.Empty).Trim ();
						patchedUpMissingFile = File.Exists (path);
					} catch {
						// ignore, might be due to a process being run without appriopriate rights from within
						// an artificial environment or type restrictive group policies. We can continue.
					}
				}
				if (!patchedUpMissingFile)
					throw new InstallException (Resources.Xamarin_Web_Installer_Installer_InstallationState.NoManifestFile);
			}

			var list = new Dictionary <UpdateInfo, ISoftwareItem> ();
			var map = new Dictionary <string, ISoftwareItem> (StringComparer.Ordinal);
			var updates = new System.Collections.Generic.List<UpdateInfo> ();

			var xml = new XmlDocument ();
			// A null resolver stops external DTDs and entities from being fetched while loading.
			xml.XmlResolver = null;
			xml.Load (path);
			XmlNodeList nodes = xml.DocumentElement.SelectNodes ("Update");

			Log.Debug ("Processing update nodes from the manifest.");
			// Entries are numbered 1, 2, 3… in manifest order, and each number goes to its
			// UpdateInfo.
			uint instCountNo = 1;

			UpdateInfo info;
			ISoftwareItem item;
			foreach (XmlNode node in nodes) {
				XmlElement element = node as XmlElement;
				if (element == null)
					continue;

				info = new UpdateInfo (element, instCountNo++);
				updates.Add (info);
				item = GetSoftwareItem (info);
				list [info] = item;
				// When several entries share a generic name, all of them stay in list, but the map
				// keeps only the first.
				if (!map.ContainsKey (item.GenericName))
					map [item.GenericName] = item;
			}
					
			// we must find any software items that have been disabled, from amongst the current list
			var itemsToDisable = new List <string> ();
			foreach (var kvp in list) {
				if (kvp.Key.DisablesSoftwareItems == null || kvp.Key.DisablesSoftwareItems.Count == 0)
					continue;
				itemsToDisable.AddRange (kvp.Key.DisablesSoftwareItems);
			}

			// For each name an entry disables, the first UpdateInfo with that exact name leaves
			// softwareItems and the map; it stays in UpdateList. If entry A lists "HAXM", the HAXM
			// item is no longer counted or found by name.
			foreach (string id in itemsToDisable) {
				info = updates.Find (u => String.Compare (u.GenericName, id, StringComparison.Ordinal) == 0);
				if (info == null)
					continue;
				if (list.ContainsKey (info))
					list.Remove (info);

				if (map.ContainsKey (id))
					map.Remove (id);
			}

			// Fields are replaced only after a full parse, so a failed parse leaves the lists unset
			// and the next read parses again.
			updateList = updates;
			softwareItems = list;
			softwareItemMap = map;
			ItemsLoaded = true;
		}

		ISoftwareItem GetSoftwareItem (UpdateInfo info)
		{
			Type itemType;
			string gname = info.GenericName;

			Log.Debug ("Creating and initializing software item '{0}'", info.Name);
			// Empty or unregistered generic names fall back to GenericSoftwareItem.
			if (String.IsNullOrEmpty (gname) || !softwareItemHandlers.TryGetValue (gname, out itemType) || itemType == null)
				itemType = typeof (GenericSoftwareItem);

			// Activator needs a public parameterless constructor; a type that is not an
			// ISoftwareItem is logged and yields null.
			ISoftwareItem ret = Activator.CreateInstance (itemType) as ISoftwareItem;
			if (ret == null) {
				Log.Error ("Invalid software item programmatic type");
				return null;
			}

			ret.Init (info);
			return ret;
		}

		public XcodeRequirementStatus XcodeRequirement { get; set; }
	}
}
