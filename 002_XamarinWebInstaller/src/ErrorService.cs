/*
 * Passes errors to subscribers of ErrorPosted, wrapping each one in an ErrorContext stamped with
 * the local time in ticks. An error is dropped when there is no subscriber or the summary is
 * empty, and exceptions from a handler are logged instead of thrown.
 */
using System;

using Xamarin.Web.Installer.Reporting;

namespace Xamarin.Web.Installer
{
	/// <summary>
	/// Post fills every property except ReturnToPage and TerminateApplication.
	/// </summary>
	public sealed class ErrorContext
	{
		public object ReturnToPage {
			get;
			set;
		}

		public string ErrorSummary {
			get;
			set;
		}

		public string ErrorDetail {
			get;
			set;
		}

		public Exception Exception {
			get;
			set;
		}
		
		public long TicksWhenAdded {
			get;
			set;
		}

		public ErrorLocation Location {
			get;
			set;
		}

		public bool TerminateApplication {
			get;
			set;
		}

		public InstallationFailureCause FailureCause {
			get;
			set;
		}
	}

	public class ErrorService
	{
		static object instanceCreationLock = new object ();
		static ErrorService instance;

		public static ErrorService Instance {
			get {
				// Double-checked locking creates the single instance on first read.
				if (instance == null) {
					lock (instanceCreationLock) {
						if (instance == null)
							instance = new ErrorService ();
					}
				}

				return instance;
			}
		}

		public event EventHandler<ErrorServiceErrorPostedEventArgs> ErrorPosted;

		ErrorService ()
		{
		}

		public void Post (string summary, ErrorLocation location = ErrorLocation.Other, Exception ex = null, string detail = null, InstallationFailureCause failureCause = InstallationFailureCause.Other)
		{
			var evt = ErrorPosted;
			if (evt == null || String.IsNullOrEmpty (summary))
				return;

			var errContext = new ErrorContext () {
				ErrorSummary = summary,
				ErrorDetail = detail,
				Location = location,
				Exception = ex,
				TicksWhenAdded = DateTime.Now.Ticks,
				FailureCause = failureCause
			};

			try {
				evt (this, new ErrorServiceErrorPostedEventArgs () {
					Context = errContext
				});
			} catch (Exception e) {
				Log.Exception ("Failure in error handler.", e);
			}
		}
	}

	public class ErrorServiceErrorPostedEventArgs : EventArgs
	{
		public ErrorContext Context {
			get;
			internal set;
		}
	}
}
