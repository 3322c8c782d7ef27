/*
 * Drives the installer's start-up and download phases through one shared instance. Start launches
 * a background task that loads the manifest and sizes and then detects components. It reports the
 * outcome through InitialTask, a task completed by hand rather than by the worker itself.
 * DetectComponents asks each software item whether it needs installing, then computes download
 * sizes for those that do, and records the results on the items and in the logs. StartDownloads
 * and WaitForTask run and wait on further work, turning faults and cancellations into installation
 * status, error posts and logs; all of them share InstallationState's cancellation token, which
 * Stop cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Security;
using Xamarin.Installer.Common;
using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer.Reporting;
using Microsoft.VisualStudio.Telemetry;

namespace Xamarin.Web.Installer
{
	public class TasksManager
	{
		const double DETECTION_WAIT_TIMEOUT = 5.0;

		public event Action<string> InitialTaskProgress;

		/// <summary>
		/// Completed by the start-up delegate or its continuation; callers observe it through
		/// InitialTask.
		/// </summary>
		TaskCompletionSource<bool> initialTaskCompletionSource;
		/// <summary>
		/// Created when the type initializes, so Instance never returns null.
		/// </summary>
		static TasksManager instance = new TasksManager ();

		public static TasksManager Instance {
			get {
				return instance;
			}
		}

		public Task InitialTask {
			get;
			private set;
		}

		public DownloadService DownloadService {
			get;
			private set;
		}

		TasksManager ()
		{
		}

		public void Start ()
		{
			InstallationState state = InstallationState.Instance;

			TaskScheduler.UnobservedTaskException += UnhandledTaskException;
			DownloadService = DownloadService.Instance;
			initialTaskCompletionSource = new TaskCompletionSource<bool> ();
			// Set before the worker starts, so InitialTask is available as soon as Start returns.
			InitialTask = initialTaskCompletionSource.Task;

			Utilities.FallBackToEmbeddedManifest (state);

			// LongRunning asks for a dedicated thread for this blocking start-up work; the shared
			// token can cancel the task before it begins.
			var initialTask = Task.Factory.StartNew (delegate {
				using (ThreadWrapper.Get ()) {
					try {
						OnInitialTaskProgress (GettextHelper.GetString ("Warming up the registers…"));
						state.SetInstallationPath (Utilities.GetInstallerManifest ());
						state.InstallationSizes = Utilities.GetInstallationSizes ();
						DetectComponents ();
						OnInitialTaskProgress (GettextHelper.GetString ("Success!"));
						initialTaskCompletionSource.TrySetResult (true);

						Analytics.session.PostOperation ($"xamarininstaller/taskmanager/manifest", TelemetryResult.Success);
					} catch (NoInternetConnectionException nie) {
						// A missing connection is recorded as NoNetworkOnStartup and reported as a
						// user fault instead of being logged as an exception.
						InstallationState.Instance.FailureCause = InstallationFailureCause.NoNetworkOnStartup;
						initialTaskCompletionSource.TrySetException (nie);
						initialTaskCompletionSource.TrySetResult (false);
						Log.Info ("No network - please check your connection.");
						Analytics.session.PostOperation ($"xamarininstaller/taskmanager/no_network", TelemetryResult.UserFault);
					} catch (Exception e) {
						// Any other failure faults InitialTask with the original exception.
						initialTaskCompletionSource.TrySetException (e);
						Log.Exception ("We ran into an issue with the installer", e);
						Log.Info (string.Format ("Please try running the installer again, and file a bug: {0}", Constants.FWLink.BugReport));
					}
				}
			}, state.CancellationToken, TaskCreationOptions.LongRunning);
			// Acts only when the worker task itself faulted or was cancelled, which are outcomes
			// the delegate's catches do not see; the Try calls keep any result the delegate
			// already set.
			initialTask.ContinueWith (delegate(Task t) {
				if (t.IsFaulted) {
					if (t.Exception != null) {
						initialTaskCompletionSource.TrySetException (t.Exception);
					} else {
						initialTaskCompletionSource.TrySetResult (false);
					}
				}
				if (t.IsCanceled) {
					initialTaskCompletionSource.TrySetCanceled ();
				}
			}, CancellationToken.None);
		}

		void OnInitialTaskProgress (string message)
		{
			// Copying the delegate first means an unsubscribe between the check and the call
			// cannot leave it null.
			var cb = InitialTaskProgress;
			if (cb == null)
				return;

			cb (message);
		}

		/// <summary>
		/// Downloads the manifest, points the state at it, then walks the software items and
		/// reports each phase to the monitor; null entries produce a warning and are skipped.
		/// </summary>
		public List<Tuple<string, string>> GatherUrls (IGatherUrlsMonitor monitor)
		{
			if (monitor == null)
				throw new ArgumentNullException (nameof (monitor));

			List<Tuple<string, string>> urls = new List<Tuple<string, string>> ();
			InstallationState state = InstallationState.Instance;

			monitor.Phase ("downloading manifest");
			string manifestPath = Utilities.GetInstallerManifest ();

			monitor.Phase ("setting up instance to use the manifest");
			state.SetInstallationPath (manifestPath);

			foreach (var si in state.SoftwareItems) {
				var item = si.Value;
				if (item == null) {
					monitor.Warning ("Empty value in software item collection");
					continue;
				}
				monitor.Phase (String.Format ("collecting URLs from software item '{0}'", item.Name));
			}
			return urls;
		}

		void UnhandledTaskException (object sender, UnobservedTaskExceptionEventArgs e)
		{
			// Exceptions that were already observed are ignored; the rest are logged and posted to
			// the error service.
			if (e.Observed)
				return;

			Log.Exception ("We ran into an issue with the installation.", e.Exception);
			Log.Info ("Please try running the installer again, and file a bug: {0}", Constants.FWLink.BugReport);
			ErrorService.Instance.Post (GettextHelper.GetString ("We ran into an issue with the installation"), ErrorLocation.TasksManager, e.Exception);
		}

		/// <summary>
		/// Returns true only for a task that ran to completion; faults and cancellation update
		/// state.Status, post errors and return false.
		/// </summary>
		public bool WaitForTask (Task task, string taskName)
		{
			if (task == null)
				throw new ArgumentNullException ("task");

			if (String.IsNullOrEmpty (taskName))
				taskName = "Unnamed";

			// An already finished task is judged by its flags alone, without touching state or
			// posting errors.
			if (task.IsCompleted) {
				Log.Debug ("{0} task already completed.", taskName);
				return !task.IsFaulted && !task.IsCanceled;
			} else {
				Log.Debug ("{0} task executing ({1}). Waiting for it to finish.", taskName, task.Status);
			}
			InstallationState state = InstallationState.Instance;

			bool cancelled = false;
			try {
				// Waiting on the installation token means Stop ends the wait with
				// OperationCanceledException, even if the task keeps running.
				task.Wait (state.CancellationToken);
			} catch (OperationCanceledException) {
				cancelled = true;
			} catch (AggregateException ae) when (ae.InnerExceptions.Count > 0 && ae.InnerExceptions.All (e => e is OperationCanceledException)) {
				// The awaited task itself was cancelled.
				cancelled = true;
			} catch (ObjectDisposedException ode) {
				Log.Exception ("{0} task was disposed", ode, taskName);
				ErrorService.Instance.Post (String.Format (GettextHelper.GetString("{0} task was disposed"), taskName), ErrorLocation.TasksManager, ode);
				state.Status = InstallationStatus.Failed;
				Utilities.LogStatus (state.Status, InstallationFailureCause.None, ode, true, taskName, "TaskFault");
				return false;
			} catch (AggregateException ae) {
				state.Status = InstallationStatus.Failed;
				Utilities.LogStatus (state.Status, InstallationFailureCause.None, ae, true, taskName, "TaskFault");
				Log.Exception ("{0} task interrupted by exception", ae, taskName);
				if (ae.InnerExceptions != null && ae.InnerExceptions.Count > 0) {
					ErrorService es = ErrorService.Instance;
					foreach (Exception e in ae.InnerExceptions) {
						if (e is OperationCanceledException) {
							cancelled = true;
						} else {
							es.Post (String.Format (GettextHelper.GetString ("{0} task interrupted by exception"), taskName), ErrorLocation.TasksManager, e);
						}
					}
				}
				return false;
			}

			// Reached when the wait itself or the awaited task was cancelled; status becomes
			// AbortedByUser with cause Other.
			if (cancelled || task.IsCanceled) {
				Log.Info ("{0} was cancelled.", taskName);
				state.Status = InstallationStatus.AbortedByUser;
				ErrorService.Instance.Post (String.Format (GettextHelper.GetString ("{0} was cancelled."), taskName), ErrorLocation.TasksManager);
				Utilities.LogStatus (state.Status, InstallationFailureCause.Other);
				return false;
			}
			if (task.IsFaulted) {
				if (task.Exception == null)
					Log.Error ("{0} task faulted", taskName);
				else
					Log.Exception ("{0} task faulted", task.Exception, taskName);

				state.Status = InstallationStatus.Failed;
				Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.None, task.Exception, true, taskName, "TaskFault");
				ErrorService.Instance.Post (string.Format (GettextHelper.GetString("{0} task faulted"), taskName), ErrorLocation.Other, task.Exception);
				return false;
			}

			Log.Info ("{0} task completed successfully", taskName);
			return true;
		}

		public void Stop ()
		{
			// Cancel(false) runs every registered callback even if one throws, then rethrows their
			// exceptions together.
			InstallationState.Instance.CancellationTokenSource.Cancel (false);
		}

		public bool IsThereEnoughSpace ()
		{
			if (InstallationState.Instance.IgnoreDiskSpace)
				return true;

			try {
				// A null list of short drives means space is sufficient; if the check itself
				// throws, the error is logged and installation goes on as if space were enough.
				return Utilities.GetDrivesWithoutEnoughSpace () == null;
			} catch (Exception e) {
				Log.Warning ("We couldn't calculate available space on your machine. We will continue installation regardless.");
				Log.Exception ("Exception was thrown", e);
			}
			return true;
		}

		/// <summary>
		/// Returns false only when disk space is short; true means the download task was queued,
		/// not that the downloads finished.
		/// </summary>
		public bool StartDownloads (bool shouldResetProgress)
		{
			InstallationState state = InstallationState.Instance;

			if (!IsThereEnoughSpace ())
				return false;

			// AttachedToParent ties this task to an enclosing task when one is running, and
			// TaskScheduler.Current keeps it on the caller's scheduler.
			var downTask = Task.Factory.StartNew (delegate {
				using (ThreadWrapper.Get()) {
					if (shouldResetProgress)
						DownloadService.ResetProgress();
					DownloadService.Run ();
				}
			}, state.CancellationToken, TaskCreationOptions.PreferFairness | TaskCreationOptions.AttachedToParent, TaskScheduler.Current);
			// Download failures surface only through this continuation, which records a Failed
			// status, logs the failure and posts an error; the return value of StartDownloads does
			// not reflect them.
			downTask.ContinueWith ((Task t) => {
				using (ThreadWrapper.Get()) {
					if (t.IsFaulted) {
						Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Other, t.Exception, true, "All", "Download");
						var message = "Download task failed.";
						if (t.Exception == null)
							Log.Error (message);
						else
							Log.Exception (message, t.Exception);
						ErrorService.Instance.Post (GettextHelper.GetString("Download task failed."), ErrorLocation.TasksManager, t.Exception);
					}
				}
			}, state.CancellationToken);
			return true;
		}

		/// <summary>
		/// All-zero version that LogComponent treats as meaning nothing is installed.
		/// </summary>
		static readonly Version nullVersion = new Version (0, 0, 0, 0);

		public void DetectComponents ()
		{
			InstallationState state = InstallationState.Instance;
			// Stays false if any item throws, because the method exits before the final
			// assignment.
			state.DetectionComplete = false;

			foreach (var ent in state.SoftwareItems) {
				if (ent.Value == null)
					continue;

				var si = ent.Value;
				// Offline build mode only announces each item and skips both detection and sizing.
				if (state.OfflineBuildMode) {
					OnInitialTaskProgress (String.Format (GettextHelper.GetString("Found {0}"), si.Name));
					continue;
				}
				OnInitialTaskProgress (String.Format (GettextHelper.GetString("Checking if {0} is installed…"), si.Name));
				try {
					ComponentDetector (si);
					// ComponentDetector stores failures other than cancellation on the item
					// instead of throwing, so this rethrow makes the first failing item abort the
					// whole pass.
					if (si.Exception != null)
						throw si.Exception;
				} catch (Exception e) {
					Log.Exception ("Detection failed for task {0}.", e, si.Name);
					throw;
				}
			}

			// Sizing runs as a second pass, after every item has been detected, and only for items
			// that still need installing.
			foreach (ISoftwareItem si in state.SoftwareItems.Values) {
				if (si == null)
					continue;
				if (state.OfflineBuildMode)
					continue;
				try {
					if (si.NeedsInstall)
						si.CalculateDownloadSize ();
					if (si.Exception != null)
						throw si.Exception;
				} catch (Exception e) {
					Log.Exception ("CalculateDownloadSize failed for task {0}.", e, si.Name);
					throw;
				}
			}
			state.DetectionComplete = true;
			Log.Info ("Detection complete");
		}

		void ComponentDetector (ISoftwareItem si)
		{
			if (si == null)
				throw new InvalidOperationException ("State passed to componenent detector is of invalid type or null.");

			InstallationState state = InstallationState.Instance;
			// Checked before any work, so a cancelled run neither touches nor reports the item.
			if (state.CancellationToken.IsCancellationRequested) {
				Log.Info ("Component '{0}' detection canceled before it started", si.Name);
				state.CancellationToken.ThrowIfCancellationRequested ();
			}

			try {
				Log.Debug ("Detecting software item '{0}'", si.Name);
				si.Exception = null;
				si.DetectionResult = SoftwareItemDetectionResult.InProgress;
				si.NeedsUpdate ();
				si.ScheduleUserInteractions ();

				bool isInstalled = !si.NeedsInstall;

				string installedVersionShort = si.InstalledVersion != null ? si.InstalledVersion.ToString () : "0.0.0.0";
				string installedVersionFull = si.InstalledVersionFull;
				string requiredVersionShort = si.VersionShort;
				string requiredVersionFull = si.VersionFull;

				if (isInstalled) {
					Utilities.LogStatus (InstallationStatus.AlreadyInstalled, InstallationFailureCause.Other, null, true, si.Name, null, si.VersionFull);
					si.DetectionResult = SoftwareItemDetectionResult.Present;
					LogComponent (si.Name, installedVersionShort, installedVersionFull, requiredVersionShort, requiredVersionFull, true);
					Log.Info ("Software item '{0}': up to date", si.Name);
				} else {
					Log.Info ("Software item '{0}': not up to date", si.Name);
					if (si.HasAdditionalInfo)
						si.DetectionResult = SoftwareItemDetectionResult.Notice;
					else
						si.DetectionResult = SoftwareItemDetectionResult.Missing;
					LogComponent (si.Name, installedVersionShort, installedVersionFull, requiredVersionShort, requiredVersionFull, false);
				}

				// A second check catches a cancellation that arrived during detection; the first
				// catch handles it, marking the item Failed and rethrowing.
				state.CancellationToken.ThrowIfCancellationRequested ();
			} catch (OperationCanceledException oce) {
				Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.None, oce, true, si.Name, "Detection");
				si.DetectionResult = SoftwareItemDetectionResult.Failed;
				si.Exception = oce;
				Log.Info ("Component '{0}' detection cancelled", si.Name);
				throw;
			} catch (System.Exception ex) {
				Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.None, ex, true, si.Name, "Detection");
				si.DetectionResult = SoftwareItemDetectionResult.Failed;
				si.Exception = ex;
				Log.Exception ("Failed to detect component '{0}'", ex, si.Name);
			}
		}

		void LogComponent (string name, string installedVersionShort, string installedVersionFull,
		                   string requiredVersionShort, string requiredVersionFull, bool isInstalled)
		{
			var context = new LoggerErrorContext ();
			context.Add (new ComponentLoggerData (name, installedVersionFull, isInstalled));
			if (isInstalled) {
				Log.Info ("Component '{0}' v. {1} present", context, name, installedVersionFull);
				return;
			}
			
			Version installedVersionFixed;
			Version requiredVersionFixed;
			if (!Version.TryParse (installedVersionShort, out installedVersionFixed))
				installedVersionFixed = new Version (0, 0, 0, 0);
			else
				installedVersionFixed = installedVersionFixed.CloneFillWithZeros ();
			if (!Version.TryParse (requiredVersionShort, out requiredVersionFixed))
				requiredVersionFixed = new Version (0, 0, 0, 0);
			else
				requiredVersionFixed = requiredVersionFixed.CloneFillWithZeros ();
			if (installedVersionFixed != nullVersion) {
				if (installedVersionFixed != requiredVersionFixed) {
					Log.Info ("Component '{0}' v. {1} present but requires update to v. {2}",
					          context, name, installedVersionFull, requiredVersionFull);
				} else {
					Log.Info ("Component '{0}' v. {1} present, needs partial update", context, name, installedVersionFull);
				}
				return;
			}
			Log.Info ("Component '{0}' v. {1} absent", context, name, requiredVersionFull);
		}
	}
}
