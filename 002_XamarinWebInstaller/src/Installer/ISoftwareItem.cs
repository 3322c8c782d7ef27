/*
 * Contract for one installable product: events for progress, status and detection changes;
 * selection and version state; documentation data; and the download and install operations. The
 * installation docs renderer reads Name, VersionFull, ManualInstructionsRoot, AllDownloadURLs and
 * the three doc lookups. The Android location sheet finishes an interaction through
 * UserInteractionComplete and then calls CalculateDownloadSize.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Xamarin.Web.Installer.Installer
{
	public interface ISoftwareItem
	{
		event EventHandler <SoftwareItemProgressUpdateEventArgs> ProgressUpdate;
		event EventHandler <SoftwareItemStatusUpdateEventArgs> StatusUpdate;
		event EventHandler <SoftwareItemPostInstallEventArgs> PostInstall;
		event EventHandler <SoftwareItemDetectionResultChangeEventArgs> ResultChange;
		event EventHandler InstallationStart;
		event EventHandler InstallationEnd;

		string ShortServerName { get; }
		Version InstalledVersion { get; }
		string InstalledVersionTag { get; }
		bool InstalledIsIncompatible { get; }
		bool IsInstalled { get; }
		bool NeedsInstall { get; set; }
		bool UserInteractionRequired { get; }
		dynamic Info { get; }
		SoftwareItemDetectionResult DetectionResult { get; set; }
		Exception Exception { get; set; }
		object State { get; }
		bool InstallationCompleted { get; set; }
		bool InstallationFailed { get; set; }
		/// <summary>
		/// A null or empty list makes the docs renderer fall back to download links; it renders
		/// each node's children, not the node itself.
		/// </summary>
		IList <XmlNode> ManualInstructionsRoot { get; }
		bool IsSelectable { get; }
		bool IsRequiredDependency { get; set; }
		bool IsXamarin { get; }
		int UIOrder { get; }
		bool SelectedByDefault { get; }
		bool IsLongRunning { get; }
		bool SelectedForInstallation { get; set; }
		UserSelectionState UserSelectedForInstallation { get; set; }
		IList <string> DependsOn { get; }
		IList <UpdateSelectionOption> SelectionOptions { get; }
		string Name { get; }
		string GenericName { get; }
		string Note { get; }
		string VersionTag { get; }
		string VersionFull { get; }
		string VersionShort { get; }
		string InstalledVersionFull { get; }
		IImageResource ProductIcon { get; }
		IImageResource RequirementIcon { get; }
		IImageResource StepIcon { get; }
		IImageResource Icon { get; }
		bool HasAdditionalInfo { get; }
		/// <summary>
		/// May be null, in which case the docs renderer writes no links for the item.
		/// </summary>
		List <string> AllDownloadURLs { get; }
		List <string> NoInstallDownloadedPaths { get; }
		bool SupportsDownloads { get; }
		ulong DownloadSize { get; }
		ulong TotalDownloadSize { get; }
		DownloadServiceWorkItem DownloadItem { get; }

		bool NeedsUpdate ();
		bool Install (uint tryNumber);
		void EnqueueDownloads ();
		void Cleanup ();
		/// <summary>
		/// The location sheet calls this right after UserInteractionComplete, once the interaction
		/// has Proceed set.
		/// </summary>
		void CalculateDownloadSize ();
		void ScheduleUserInteractions ();
		/// <summary>
		/// Receives a state whose Owner is this item; the location sheet sets Proceed and makes
		/// sure an SDK is selected before calling it.
		/// </summary>
		void UserInteractionComplete (IUserInteractionState state);
		bool CanProceedWithIncompatiblePresent ();
		bool IsDocConditionSet (string name, bool defaultValue = false);
		string GetDocVariableValue (string name, string defaultValue = null);
		/// <summary>
		/// If this returns null, or an executable with an empty Path, the renderer writes the run
		/// element's children in place of a link.
		/// </summary>
		DocExecutable GetDocExecutable (string name);
		bool GetAdditionalInfo (out string linkTitle, out string title, out string detail);
		void Init (UpdateInfo info);
		bool AreSelectionOptionsValid (out string errorMessage);
		void SelectionOptionsChanged ();
	}
}
