/*
 * Shared base for installable components: Init attaches a manifest UpdateInfo as the dynamic Info,
 * and most descriptive properties read from it, falling back to defaults when it is absent.
 * EnqueueDownloads builds one DownloadServiceWorkItem from the main and additional URLs.
 * EnqueueDownloadItem records URL ownership, download size and per-drive disk needs in the
 * InstallationState singleton, then queues the item. Install must follow: it blocks until that
 * item completes, validates it, and installs each downloaded archive through the archive handler,
 * main URL first. Detection, progress, status and installation start/end are raised as events, and
 * doc conditions, variables and executables live in lazily created case-insensitive dictionaries.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;

using Xamarin.Installer.Common;
using Xamarin.Web.Installer.Xml;

namespace Xamarin.Web.Installer.Installer
{
	/// <summary>
	/// Subclasses supply ShortServerName, NeedsUpdate and IconBaseName. Members that read Info
	/// return defaults, or null for some, until Init has been called.
	/// </summary>
	public abstract class BaseSoftwareItem : ISoftwareItem
	{
		SoftwareItemState state;
		SoftwareItemDetectionResult detectionResult;
		/// <summary>
		/// Maps a work item to the handle WaitForDownloadToFinish blocks on. ItemDownloadCompleted
		/// removes the entry and sets the handle.
		/// </summary>
		Dictionary <DownloadServiceWorkItem, ManualResetEventSlim> downloadEvents;
		
		/// <summary>
		/// Stays null until the first AddUserInteraction call.
		/// </summary>
		List <IUserInteractionState> interactions;
		
		/// <summary>
		/// These three dictionaries stay null until the matching Set method runs.
		/// SetDocDictionaryValue creates them with a case-insensitive comparer.
		/// </summary>
		Dictionary <string, string> docVariables;
		Dictionary <string, bool> docConditions;
		Dictionary <string, DocExecutable> docExecutables;
		
		public abstract string                  ShortServerName { get; }
		
		public abstract bool                    NeedsUpdate ();
		
		public event EventHandler <SoftwareItemProgressUpdateEventArgs>          ProgressUpdate;
		public event EventHandler <SoftwareItemStatusUpdateEventArgs>            StatusUpdate;
		public event EventHandler <SoftwareItemPostInstallEventArgs>             PostInstall;
		public event EventHandler <SoftwareItemDetectionResultChangeEventArgs>   ResultChange;
		public event EventHandler                                                InstallationStart;
		public event EventHandler                                                InstallationEnd;
		
		// Properties required by ISoftwareItem
		public Version                          InstalledVersion { get; protected set; }
		public string                           InstalledVersionTag { get; protected set; }
		public bool                             InstalledIsIncompatible { get; protected set; } = false;
		
		public bool                             IsInstalled { get; protected set; } = false;
		public bool                             NeedsInstall { get; set; } = false;
		public bool                             UserInteractionRequired { get; protected set; } = false;
		/// <summary>
		/// Info is dynamic, so every member read from it is bound at run time. A member the
		/// assigned object lacks fails when it is accessed, not when the code compiles.
		/// </summary>
		public dynamic                          Info { get; protected set; }
		
		public SoftwareItemDetectionResult      DetectionResult
		{
			get { return detectionResult; }
			// The event is raised before the field changes, so a handler that reads
			// DetectionResult still sees the old value; the new value is in the event args. When
			// the constructor sets this, no handler can be attached yet, so nothing is raised.
			set
			{
				if (detectionResult != value)
					OnDetectionResultChange (value);
				detectionResult = value;
			}
		}
		
		public Exception                        Exception { get; set; }
		
		public object                           State
		{
			// Created on first read, so this property never returns null.
			get
			{
				if (state == null)
					state = new SoftwareItemState ();
				return state;
			}
		}
		
		public bool                             InstallationCompleted { get; set; } = false;
		public bool                             InstallationFailed { get; set; } = false;
		
		public IList <XmlNode>                  ManualInstructionsRoot
		{
			get {
				return Info?.ManualInstructionsRoot;
			}
		}
		
		public bool                             IsSelectable {
			get {
				// With no Info, result is null and false is returned. Otherwise the dynamic value
				// is converted to bool at run time.
				var result = Info?.IsSelectable;
				if (result == null)
					return false;
				return result;
			}
		}
		
		public bool                 IsRequiredDependency { get; set; } = false;

		public bool                             IsXamarin {
			get {
				var result = (Info?.IsXamarin);
				return result == null ? false : result;
			}
		}
		
		public int                              UIOrder {
			get {
				var result = (Info?.UIOrder);
				return result == null ? 0 : result;
			}
		}

		public bool                             SelectedByDefault {
			get {
				var result = (Info?.SelectedByDefault);
				return result == null ? false : result;
			}
		}
		
		public bool                             IsLongRunning {
			get {
				var result = Info?.IsLongRunning;
				if (result == null)
					return false;

				return (bool)result;
			}
		}
		
		public bool                             SelectedForInstallation { get; set; } = false;
		
		public UserSelectionState               UserSelectedForInstallation { get; set; } = UserSelectionState.Unknown;
		
		/// <summary>
		/// Returns null when there is no Info. CalculateDownloadSize checks for this before walking
		/// dependencies.
		/// </summary>
		public IList <string>				    DependsOn {
			get {
				if (Info == null)
					return null;
				return (Info?.DependsOn);
			}
		}

		public IList <UpdateSelectionOption>    SelectionOptions { 
			get { 
				if (Info == null)
					return null;
				return (Info?.SelectionOptions);
			}
		}
		
		public string                           Name
		{
			get { return Info?.Name ?? string.Empty; }
		}
		
		public string                           GenericName
		{
			get { return Info?.GenericName ?? string.Empty; }
		}
		
		public string                           Note
		{
			get { return (Info == null) ? null : Info.Note; }
		}
		
		public virtual string                   VersionTag
		{
			get { return (Info == null) ? String.Empty : Info.VersionTag; }
		}
		
		public string                           VersionFull
		{
			get
			{
				if (Info == null)
					return string.Empty;

				// The manifest version string is parsed into a Version and rendered for the user.
				// VersionTag is then appended after a space when it is not blank.
				return CombineVersions (ConvertToVersion (Info.Version), VersionTag) ?? string.Empty;
			}
		}
		
		public virtual string                   VersionShort
		{
			// Unlike VersionFull, this returns the raw manifest version string without parsing it
			// or adding the tag.
			get { return Info == null ? string.Empty : Info.Version ?? string.Empty; }
		}
		
		public string                           InstalledVersionFull
		{
			get { return CombineVersions (InstalledVersion, InstalledVersionTag); }
		}
		
		protected abstract string                 IconBaseName { get; }
		protected virtual    string               ProductIconName { get { return IconBaseName + "_product"; } }

		public virtual IImageResource             ProductIcon
		{
			get
			{
				// If the named image cannot be loaded or has no image object, a generic
				// placeholder is loaded instead. The other three icon properties follow the same
				// pattern with their own suffix.
				IImageResource ret = Utilities.ImageResourceProvider.Load (ProductIconName);
				if (ret == null || ret.ImageObject == null)
					ret = Utilities.ImageResourceProvider.Load ("missingimage_product");
				return ret;
			}
		}
		
		protected virtual string                  RequirementIconName { get { return IconBaseName + "_requirement"; } }

		public virtual IImageResource             RequirementIcon
		{
			get
			{
				IImageResource ret = Utilities.ImageResourceProvider.Load (RequirementIconName);
				if (ret == null || ret.ImageObject == null)
					ret = Utilities.ImageResourceProvider.Load ("missingimage_requirement");
				return ret;
			}
		}

		protected virtual string                  StepIconName { get { return IconBaseName + "_step"; } }

		public virtual IImageResource             StepIcon
		{
			get
			{
				IImageResource ret = Utilities.ImageResourceProvider.Load(StepIconName);
				if (ret == null || ret.ImageObject == null)
					ret = Utilities.ImageResourceProvider.Load("missingimage_step");
				return ret;
			}
		}
		
		protected virtual string                  IconName { get { return IconBaseName; } }

		public virtual IImageResource             Icon
		{
			get {
				IImageResource ret = Utilities.ImageResourceProvider.Load (IconName);
				if (ret == null || ret.ImageObject == null)
					ret = Utilities.ImageResourceProvider.Load ("missingimage");
				return ret;
			}
		}
		
		public virtual    bool                    HasAdditionalInfo { get; private set; } = false;
		
		/// <summary>
		/// The main URL always comes first. It is an empty string when Info is null, and it is not
		/// filtered, so callers such as CalculateDownloadSize skip empty entries. Additional URLs
		/// follow in manifest order, skipping null entries and empty URLs.
		/// </summary>
		public virtual List <string>              AllDownloadURLs {
			get {
				List<string> ret = new List <string> ();
				ret.Add (Info == null ? String.Empty : Info.Url);

				var aurls = Info?.AdditionalUrls;
				if (aurls != null && aurls.Count > 0) {
					foreach (var aurl in aurls) {
						if (aurl == null || String.IsNullOrEmpty (aurl.Url))
							continue;
						ret.Add (aurl.Url);
					}
				}
				
				return ret;
			}
		}
		
		public virtual    List <string>           NoInstallDownloadedPaths { get { return null; } }
		
		public virtual    bool                    SupportsDownloads       { get { return true; } }
		
		/// <summary>
		/// Grows in EnqueueDownloadItem through += on each call, or is computed once by
		/// CalculateDownloadSize. TotalDownloadSize adds the sizes of the dependencies to it.
		/// </summary>
		public ulong              DownloadSize { get; protected set; } = 0;
		
		public ulong              TotalDownloadSize { get; protected set; } = 0;
		
		public DownloadServiceWorkItem           DownloadItem { get; protected set; } = null;
		
		protected BaseSoftwareItem ()
		{
			DetectionResult = SoftwareItemDetectionResult.Unknown;
			downloadEvents = new Dictionary <DownloadServiceWorkItem, ManualResetEventSlim> ();
		}
		
		/// <summary>
		/// Override to install an archive directly. The base version always defers to the archive
		/// handler.
		/// </summary>
		protected virtual bool              CustomArchiveInstallation (string file, bool needsAdminRights) { return false; } // returns true if archive was handled, false otherwise
		
		/// <summary>
		/// Finds the local file for a URL in the work item's DownloadedFilePaths and installs it.
		/// An empty URL is logged and skipped. A missing mapping or a missing file throws
		/// InstallException. An InstallException from installing passes through unchanged, and any
		/// other exception is wrapped in one with the original as the inner exception.
		/// </summary>
		protected void                      InstallDownloadedItem (string url, InstallationArchiveHandler handler, DownloadServiceWorkItem download)
		{
			if (String.IsNullOrEmpty (url)) {
				Log.Debug ("Empty URL passed to downloaded item installer");
				return;
			}

			string file;
			if (!download.DownloadedFilePaths.TryGetValue (url, out file) || String.IsNullOrEmpty (file))
				throw new InstallException (String.Format ("{0} installation archive {1} not downloaded.", Name, url));

			if (!File.Exists (file))
				throw new InstallException (String.Format ("{0} installation archive {1} not found on disk.", Name, file));
			
			try {
				if (!CustomArchiveInstallation (file, Info.NeedsAdminRights))
					handler.Install (file, Info.NeedsAdminRights);
			} catch (InstallException) {
				throw;
			} catch (Exception ex) {
				throw new InstallException (String.Format ("Installation of software item '{0}' failed with exception.", Name), ex);
			}
		}
		
		/// <summary>
		/// Success returns true and failure is signalled by an exception. tryNumber only changes
		/// the wording of the waiting status. Without a prior EnqueueDownloads, DownloadItem is
		/// null, the wait returns at once and ValidateDownloadItem throws.
		/// </summary>
		public virtual bool                 Install (uint tryNumber)
		{
			WaitForDownloadToFinish (tryNumber);

			UpdateStatus ("{0}: installation in progress{1}", Name, IsLongRunning ? " (may take a long time)" : String.Empty);

			DownloadServiceWorkItem download = ValidateDownloadItem ();
			InstallationArchiveHandler handler = Utilities.ArchiveHandler;

			// Forwards the handler's progress as both a status line and a percentage. A new
			// delegate is attached on every Install call.
			handler.InstallationProgress +=
				delegate (object sender, InstallationProgressEventArgs e)
				{
					UpdateStatus ("{0}: {1}", Name, e.Message);
					OnProgressUpdate (new SoftwareItemProgressUpdateEventArgs {
						ProgressPercentage = e.Percentage
					});
				};

			// Raised only after validation succeeds, so a failed download raises neither start nor
			// end. The finally block makes sure end follows start even when an archive fails.
			OnInstallationStart ();
			try {
				string url = Info.Url;
				InstallDownloadedItem (url, handler, download);

				// Additional archives are installed in queued order. An entry equal to the main
				// URL, compared case-insensitively, is skipped so that archive is not installed
				// twice. Only URLs that IsAdditionalDownloadNeeded accepted are present here.
				foreach (var item in download.Urls) {
					if (item == null || String.Compare (item.Url, url, StringComparison.OrdinalIgnoreCase) == 0)
						continue;

					InstallDownloadedItem (item.Url, handler, download);
				}
			} finally {
				OnInstallationEnd ();
			}
			
			return true;
		}
		
		/// <summary>
		/// Trims the URL and returns the first manifest entry with a case-insensitive match. It
		/// returns null for an empty URL, an empty list, or no match.
		/// </summary>
		protected AdditionalUrl             GetAdditionalUrlInfo (string url)
		{
			List <AdditionalUrl> urls = Info.AdditionalUrls;
			
			url = url.SafeTrim ();
			if (String.IsNullOrEmpty (url) || urls == null || urls.Count == 0)
				return null;
			
			return urls.FirstOrDefault (au => au != null && !String.IsNullOrEmpty (au.Url) && String.Compare (url, au.Url, StringComparison.OrdinalIgnoreCase) == 0);
		}
		
		/// <summary>
		/// Override to leave an additional URL out of the download item. The base version keeps
		/// every one.
		/// </summary>
		protected virtual bool              IsAdditionalDownloadNeeded (string url)         { return true; }
		
		/// <summary>
		/// Only the main URL gets a destination file name, and null leaves the choice to the
		/// download service.
		/// </summary>
		protected virtual string            DestinationFileNameForURL (string url)          { return null; }
		
		/// <summary>
		/// With no manifest data, or with neither a main URL nor any additional URL, no work item
		/// is created and DownloadItem keeps its previous value. Each call replaces DownloadItem
		/// with a new item.
		/// </summary>
		public virtual void                 EnqueueDownloads ()
		{
			if (Info == null) {
				Log.Info ("No update information for component {0} while enqueueing downloads", Name);
				return;
			}
			
			string url = Info.Url;
			url = url.SafeTrim ();

			List <AdditionalUrl> aurls = Info.AdditionalUrls;
			if (String.IsNullOrEmpty (url)) {
				if (aurls == null || aurls.Count == 0)
					return;
			}
			
			DownloadItem = new DownloadServiceWorkItem ();
			DownloadItem.Urls = new List <DownloadItemUrl> ();
			if (!String.IsNullOrEmpty (url)) {
				Log.Debug ("Component {0} enqueuing URL {1}", Name, url);
				DownloadItem.Urls.Add (new DownloadItemUrl {
					Url = url,
					DestinationFileName = DestinationFileNameForURL (url),
					DestinationDrive = Utilities.SystemDrive
				});
			}
			
			if (aurls != null && aurls.Count > 0) {
				foreach (var aurl in aurls) {
					// A null entry gives a null URL here, which the next check skips.
					url = aurl?.Url.SafeTrim ();
					if (String.IsNullOrEmpty (url) || !IsAdditionalDownloadNeeded (url))
						continue;
					
					Log.Debug ("Component {0} enqueuing additional URL {1}", Name, url);
					DownloadItem.Urls.Add (new DownloadItemUrl {
						Url = url,
						DestinationDrive = Utilities.SystemDrive
					});
				}
			}

			EnqueueDownloadItem (DownloadItem);
		}
		
		/// <summary>
		/// Priority follows the component's manifest index. When saved installation sizes with
		/// components exist, each URL's size and drive needs come from them. Otherwise the download
		/// service is asked for each URL's size. The item is queued only if at least one non-empty
		/// URL was counted, and counting happens only when UrlOwnerMap is present.
		/// </summary>
		protected virtual void              EnqueueDownloadItem (DownloadServiceWorkItem item)
		{
			if (item == null)
				return;

			item.Priority = Info.ManifestIndex;
			item.ClientName = Name;
			
			InstallationSizes sizes = null;
			var state = InstallationState.Instance;
			var saveSizes = state.InstallationSizes;
			if (saveSizes != null && saveSizes.HasComponents)
				sizes = saveSizes;
			
			var urls = InstallationState.Instance.UrlOwnerMap;
			int urlCount = 0;
			
			if (urls != null && item.Urls != null) {
				string url;
				
				foreach (var dlItem in item.Urls) {
					url = dlItem?.Url;
					if (String.IsNullOrEmpty (url))
						continue;

					urlCount++;
					urls [url] = this; // We add (overwrite) each possibly non-empty download url here
					if (sizes == null) {
						DownloadSize += DownloadService.Instance.GetDownloadSize (new Uri (url), dlItem.Cookies);
					} else {
						try {
							long systemSize, otherSize;

							// A URL with no saved sizes adds nothing to the totals but still
							// counts toward queueing. Errors on this path are swallowed, so that
							// URL adds no size.
							if (!sizes.GetSizes (url, out systemSize, out otherSize))
								continue;
							
							// The system-drive part and the destination-drive part are booked
							// separately, but only the system part is added to DownloadSize.
							// Example: systemSize 100 and otherSize 50 give the system drive +100,
							// the destination drive +50 and DownloadSize +100. If both drives are
							// the same, that drive gains 150.
							UpdateDiskRequirementsForDrive (Utilities.SystemDrive, systemSize);
							UpdateDiskRequirementsForDrive (dlItem.DestinationDrive, otherSize);
							DownloadSize += (ulong)systemSize;
						} catch {}
					}
				}

				// DownloadSize is cumulative, so ContentSize includes sizes added by any earlier
				// call.
				item.ContentSize = DownloadSize;
			}

			if (urlCount <= 0)
				return;

			item.DownloadFinished = false;
			TasksManager.Instance.DownloadService.DownloadItems.Enqueue (item);
		}
		
		/// <summary>
		/// Adds dataSize to the drive's running total in InstallationState, creating the entry on
		/// first use. For example, an existing 200 plus 50 gives 250. A negative size, a blank
		/// drive or a missing table is ignored.
		/// </summary>
		void                UpdateDiskRequirementsForDrive (string drive, long dataSize)
		{
			drive = (drive ?? String.Empty).Trim ();
			if (dataSize < 0 || String.IsNullOrEmpty (drive))
				return;
			
			var dsInfo = InstallationState.Instance.RequiredDiskSpace;
			if (dsInfo == null)
				return;
			
			long tmp;
			if (!dsInfo.TryGetValue (drive, out tmp)) {
				dsInfo [drive] = dataSize;
				return;
			}
			
			dsInfo [drive] = dataSize + tmp;
		}
		
		/// <summary>
		/// Returns at once if there is no item, it has already finished, or it has no URLs.
		/// Otherwise it registers a handle for the Completed event and polls every 1000 ms. The
		/// loop ends when the handle is set or DownloadFinished becomes true. Cancelling the
		/// installation token makes Wait throw OperationCanceledException, which propagates after
		/// the handle is disposed.
		/// </summary>
		protected void      WaitForDownloadToFinish (uint tryNumber)
		{
			DownloadServiceWorkItem dlItem = DownloadItem;
			if (dlItem == null)
				return;
			
			if (dlItem.DownloadFinished)
				return;

			var urls = dlItem.Urls;
			if (urls == null || urls.Count == 0)
				return;

			// A tryNumber of 0 or 1 shows the first-wait message. Higher values show the retry
			// message with the number.
			if (tryNumber <= 1)
				UpdateStatus (Resources.Xamarin_Web_Installer_Installer_BaseSoftwareItem.WaitingForDownloadToFinish, Name);
			else
				UpdateStatus (Resources.Xamarin_Web_Installer_Installer_BaseSoftwareItem.WaitingForDownloadToFinishRetry, Name, tryNumber);
			
			var waitHandle = new ManualResetEventSlim (false);
			try {
				downloadEvents [dlItem] = waitHandle;
				dlItem.Completed += ItemDownloadCompleted;
				Log.Info ("{0} is waiting for download to finish.", Name);
				while (!waitHandle.Wait (1000, InstallationState.Instance.CancellationToken)) {
					if (dlItem.DownloadFinished) {
						Log.Debug ("{0} item downloaded", Name);
						break;
					}
				}

				return;
			} catch (Exception) {
				throw;
			} finally {
				waitHandle?.Dispose ();
			}
		}
		
		/// <summary>
		/// Checks three things in order: an item exists, it downloaded successfully, and it
		/// produced files. Each failure is logged and turned into InstallException, and a download
		/// exception is kept as the inner exception.
		/// </summary>
		protected virtual DownloadServiceWorkItem ValidateDownloadItem ()
		{
			DownloadServiceWorkItem dlItem = DownloadItem;
			if (dlItem == null) {
				Log.Error ("{0}: no download item present.", Name);
				throw new InstallException (string.Format (Resources.Xamarin_Web_Installer_Installer_BaseSoftwareItem.NoDownloadItem, Name));
			}

			if (!dlItem.DownloadSuccessful) {
				if (dlItem.DownloadException != null)
					Log.Exception ("{0}: download failed with exception.", dlItem.DownloadException, Name);
				else
					Log.Error ("{0}: download failed.", Name);
				throw new InstallException (string.Format (Resources.Xamarin_Web_Installer_Installer_BaseSoftwareItem.DownloadFailedException, Name), dlItem.DownloadException);
			}
			
			var downloads = dlItem.DownloadedFilePaths;
			if (downloads == null || downloads.Count == 0) {
				Log.Error ("{0}: download completed but no downloaded files found.", Name);
				throw new InstallException (Resources.Xamarin_Web_Installer_Installer_BaseSoftwareItem.DownloadFailedNoFiles);
			}
			
			return dlItem;
		}
		
		/// <summary>
		/// Unsubscribes from the current DownloadItem rather than the sender. It sets the handle
		/// only if one is still registered for e.Item.
		/// </summary>
		void                ItemDownloadCompleted (object sender, DownloadServiceWorkItemCompletedEventArgs e)
		{
			DownloadItem.Completed -= ItemDownloadCompleted;
			ManualResetEventSlim waitHandle;
			if (downloadEvents.TryGetValue (e.Item, out waitHandle)) {
				downloadEvents.Remove (e.Item);
				waitHandle.Set ();
			}
		}
		
		public virtual      void            Cleanup ()
		{
		}
		
		/// <summary>
		/// A non-zero DownloadSize is taken as already known, and the method returns without
		/// touching TotalDownloadSize. Dependencies are found by an exact GenericName match, and
		/// one that needs install but has no size yet is sized first. Example: own 10 plus a
		/// dependency total of 5 gives 15. A dependency's total is added even when it does not need
		/// install.
		/// </summary>
		public virtual      void            CalculateDownloadSize ()
		{
			if (DownloadSize != 0 || AllDownloadURLs == null)
				return;
			
			DownloadSize = DownloadService.Instance.GetDownloadSize (from u in AllDownloadURLs
										 where !string.IsNullOrEmpty (u)
										 select CreateDownloadItemUrl (u));

			TotalDownloadSize = DownloadSize;
			if (DependsOn == null)
				return;

			ISoftwareItem dependant;
			foreach (string dependencyName in DependsOn) {
				dependant = InstallationState.Instance.SoftwareItems.Values.FirstOrDefault (si => si.GenericName.Equals (dependencyName, StringComparison.Ordinal));
				if (dependant == null)
					continue;

				if (dependant.DownloadSize == 0 && dependant.NeedsInstall)
					dependant.CalculateDownloadSize ();
				TotalDownloadSize += dependant.TotalDownloadSize;
			}
		}
		
		/// <summary>
		/// Used only by CalculateDownloadSize; EnqueueDownloads builds its own URL entries.
		/// </summary>
		protected virtual DownloadItemUrl  CreateDownloadItemUrl (string url)
		{
			return new DownloadItemUrl { Url = url };
		}
		
		/// <summary>
		/// Ignores null and interactions already in the list, by Equals. Adding one marks the item
		/// as needing user interaction.
		/// </summary>
		protected void                     AddUserInteraction (IUserInteractionState interaction)
		{
			if (interaction == null)
				return;
			if (interactions == null)
				interactions = new List <IUserInteractionState> ();
			else if (interactions.Contains (interaction))
				return;
			UserInteractionRequired = true;
			interactions.Add (interaction);
		}
		
		/// <summary>
		/// Copies the non-null interactions into the shared installation state. The local list is
		/// left as it is.
		/// </summary>
		public virtual void                ScheduleUserInteractions ()
		{
			if (interactions == null || interactions.Count == 0)
				return;

			var state = InstallationState.Instance;
			foreach (var interaction in interactions) {
				if (interaction == null)
					continue;
				state.UserInteractions.Add (interaction);
			}
		}

		public virtual void                UserInteractionComplete (IUserInteractionState state)
		{
		}
		
		/// <summary>
		/// By default the item refuses to continue when an incompatible version is installed.
		/// </summary>
		public virtual bool                CanProceedWithIncompatiblePresent ()
		{
			return false;
		}
		
		#region Doc-related methods

		public bool                        IsDocConditionSet (string name, bool defaultValue = false)
		{
			return GetDocDictionaryValue <bool> (name, defaultValue, docConditions);
		}

		protected void                     SetDocCondition (string name, bool value)
		{
			SetDocDictionaryValue <bool> (name, value, ref docConditions);
		}

		/// <summary>
		/// A null default becomes the empty string, so the base never returns null for a missing
		/// variable.
		/// </summary>
		public virtual string              GetDocVariableValue (string name, string defaultValue = null)
		{
			return GetDocDictionaryValue <string> (name, defaultValue ?? string.Empty, docVariables);
		}
		
		protected void                     SetDocVariableValue (string name, string value)
		{
			SetDocDictionaryValue <string> (name, value, ref docVariables);
		}
		
		public virtual DocExecutable      GetDocExecutable (string name)
		{
			return GetDocDictionaryValue <DocExecutable> (name, null, docExecutables);
		}
		
		protected void                     SetDocExecutable (string name, DocExecutable value)
		{
			SetDocDictionaryValue <DocExecutable> (name, value, ref docExecutables);
		}
		
		/// <summary>
		/// Returns the default when the dictionary is missing or empty, the trimmed name is blank,
		/// or the key is absent. Lookups ignore case because of the comparer used at creation.
		/// </summary>
		T                                  GetDocDictionaryValue<T> (string name, T defaultValue, Dictionary <string, T> dict)
		{
			if (dict == null || dict.Count == 0)
				return defaultValue;
			
			name = name.SafeTrim ();
			T ret;
			
			if (String.IsNullOrEmpty (name) || !dict.TryGetValue (name, out ret))
				ret = defaultValue;
			
			return ret;
		}

		/// <summary>
		/// The dictionary is passed by ref so a lazily created one is stored back into the field. A
		/// blank name throws. The same trimmed name in any case overwrites the old value, so "Foo "
		/// and "foo" share one entry.
		/// </summary>
		void                               SetDocDictionaryValue<T> (string name, T value, ref Dictionary <string, T> dict)
		{
			name = name.SafeTrim ();
			if (String.IsNullOrEmpty (name))
				throw new ArgumentNullException ("name");
			
			if (dict == null)
				dict = new Dictionary <string, T> (StringComparer.OrdinalIgnoreCase);
			dict [name] = value;
		}
		#endregion
		
		public virtual bool                 GetAdditionalInfo (out string linkTitle, out string title, out string detail)
		{
			linkTitle = null;
			title = null;
			detail = null;
			return false;
		}
		
		/// <summary>
		/// Replaces any earlier Info. A null argument throws instead of clearing it.
		/// </summary>
		public virtual void                 Init (UpdateInfo info)
		{
			if (info == null)
				throw new ArgumentNullException (nameof (info));
			
			Info = info;
		}
		
		#region Event firing

		/// <summary>
		/// Exceptions thrown by subscribers are logged and not rethrown, so a faulty handler cannot
		/// abort detection. The next three raisers work the same way.
		/// </summary>
		protected virtual void              OnDetectionResultChange (SoftwareItemDetectionResult result)
		{
			if (ResultChange == null)
				return;
			
			try {
				ResultChange (this, new SoftwareItemDetectionResultChangeEventArgs {
					DetectionResult = result,
					SoftwareItem = this
				});
			} catch (Exception ex) {
				Log.Exception ("Software item '{0}' detection result change event handler threw an exception.", ex, Name);
			}
		}
		
		protected virtual void              OnPostInstall (SoftwareItemPostInstallEventArgs args)
		{
			if (PostInstall == null)
				return;
			
			try {
				PostInstall (this, args);
			} catch (Exception ex) {
				Log.Exception ("Post-install threw an exception.", ex);
			}
		}

		protected virtual void              OnProgressUpdate (SoftwareItemProgressUpdateEventArgs args)
		{
			if (ProgressUpdate == null)
				return;
			
			try {
				ProgressUpdate (this, args);
			} catch (Exception ex) {
				Log.Exception ("Failed to update progress bar.", ex);
			}
		}
		
		protected virtual void              OnInstallationStart ()
		{
			if (InstallationStart == null)
				return;
			
			try {
				InstallationStart (this, EventArgs.Empty);
			} catch (Exception ex) {
				Log.Exception ("Failed to update progress bar on installation start.", ex);
			}
		}
		
		protected virtual void              OnInstallationEnd ()
		{
			if (InstallationEnd == null)
				return;
			
			try {
				InstallationEnd (this, EventArgs.Empty);
			} catch (Exception ex) {
				Log.Exception ("Failed to update progress bar on installation end.", ex);
			}
		}

		/// <summary>
		/// Unlike the other raisers, this does not catch exceptions. A throwing handler therefore
		/// propagates into Install or WaitForDownloadToFinish.
		/// </summary>
		protected virtual void              UpdateStatus (string statusText)
		{
			if (StatusUpdate == null)
				return;
			
			StatusUpdate (this, new SoftwareItemStatusUpdateEventArgs {
				StatusText = statusText
			});
		}
		
		protected virtual void              UpdateStatus (string format, params object[] parms)
		{
			// Without arguments the text is used as it is, so braces in it are not parsed. For
			// example, "50% {done}" passes through unchanged.
			if (parms == null || parms.Length == 0) {
				UpdateStatus (format);
				return;
			}
			
			UpdateStatus (String.Format (format, parms));
		}
		#endregion
		
		public virtual bool                 AreSelectionOptionsValid (out string errorMessage)
		{
			errorMessage = null;
			return true;
		}

		public virtual void                 SelectionOptionsChanged ()
		{
		}

		Version                             ConvertToVersion (string v) { return MiscExtensions.AsVersion (v); }
		
		string                              CombineVersions (Version main, string tag) { return CombineVersions (MiscExtensions.RenderForUser(main), tag); }
		
		/// <summary>
		/// The tag is trimmed and appended after a space. For example, "2.1" and " rc1 " give "2.1
		/// rc1", and a blank tag gives main unchanged.
		/// </summary>
		string                              CombineVersions (string main, string tag)
		{
			tag = (tag ?? string.Empty).Trim ();

			if(!string.IsNullOrEmpty (tag))
				return main + " " + tag;
			
			return main;
		}
	}
}
