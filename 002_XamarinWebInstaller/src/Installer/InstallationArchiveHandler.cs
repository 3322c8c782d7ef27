/*
 * Installs an archive by picking a handler from a map keyed on file extension, which a subclass
 * supplies, and running it with the path and the privilege flag. Any failure comes back to the
 * caller as an InstallException. Progress goes to subscribers through OnProgressUpdate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using Xamarin.Utilities;

namespace Xamarin.Web.Installer.Installer
{
	public abstract class InstallationArchiveHandler
	{
		protected abstract Dictionary<string, Action<string, bool>> ExtensionHandlers { get; }
		
		public event EventHandler<InstallationProgressEventArgs> InstallationProgress;

		/// <summary>
		/// Cleared after every Install call, whether it succeeds or fails, so it must be set again
		/// before each install that needs it.
		/// </summary>
		public Action<ProcessStartInfo, string, bool> ProcessCommandArguments { get; set; }

		public void Install (string path, bool needsPrivileges)
		{
			if (String.IsNullOrEmpty (path))
				throw new ArgumentNullException ("path");

			// GetExtension keeps the leading dot, so setup.pkg looks up .pkg, and a path with no
			// extension looks up an empty string.
			string ext = Path.GetExtension (path);
			
			var handlers = ExtensionHandlers;
			if (handlers == null)
				throw new InvalidOperationException ("Internal: no installation archive handlers defined.");
			
			Action<string, bool> handler;
			if (!handlers.TryGetValue (ext, out handler) || handler == null)
				throw new InstallException (String.Format ("Unknown installation archive type '{0}'", ext));

			try {
				handler (path, needsPrivileges);
			} catch (InstallException) {
				// An InstallException passes through unchanged, and any other exception is wrapped
				// with the path, so callers catch a single exception type.
				throw;
			} catch (Exception ex) {
				throw new InstallException (String.Format ("Installation of archive '{0}' failed with exception.", path), ex);
			} finally {
				// We no longer need this callback :)
				ProcessCommandArguments = null;
			}
		}
		
		/// <summary>
		/// Does nothing for null args or when there are no subscribers. An exception from a
		/// subscriber is logged and swallowed, so a progress handler cannot abort the install.
		/// </summary>
		protected virtual void OnProgressUpdate (InstallationProgressEventArgs args)
		{
			if (args == null || InstallationProgress == null)
				return;
			
			try {
				InstallationProgress (this, args);
			} catch (Exception ex) {
				Log.Exception ("Installation progress update handler threw an exception.", ex);
			}
		}
	}
	
	public class InstallationProgressEventArgs : EventArgs
	{
		public string Message { get; set; }
		public double Percentage { get; set; }
	}
}
