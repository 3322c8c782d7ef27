/*
 * Installs a downloaded .dmg, .pkg, .mpkg or .app by routing the file's extension to a handler. A
 * disk image is mounted with hdiutil, and its single installable entry goes through the package or
 * application handler; the image is detached afterwards even when installation fails. Packages run
 * through the system installer, with progress parsed from its output. Applications are copied into
 * /Applications after any existing copy is backed up. Commands that may need root go through Run,
 * which shares one authorization object across calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.MacDev;
using Xamarin.Installer.Common;
using MonoDevelop.MacInterop;

namespace Xamarin.Web.Installer
{
	public class MacInstallationArchiveHandler : Installer.InstallationArchiveHandler
	{
		/// <summary>
		/// The dictionary compares ordinally, so it matches extensions only with exact case: ".DMG"
		/// finds no entry.
		/// </summary>
		Dictionary <string, Action<string, bool>> handlers;
		/// <summary>
		/// Passed by reference to every privileged command, so whatever RunWithPrivileges stores in
		/// it is seen by later commands.
		/// </summary>
		AuthorizationServices auth;

		public AuthorizationServices AuthServices {
			get { return auth; }
			set { auth = value; }
		}

		protected override Dictionary <string, Action<string, bool>> ExtensionHandlers {
			get {
				return handlers;
			}
		}

		public MacInstallationArchiveHandler ()
		{
			handlers = new Dictionary <string, Action<string, bool>> (StringComparer.Ordinal) {
				{ ".dmg", InstallDmg },
				{ ".app", InstallApp },
				{ ".pkg", InstallPkg },
				{ ".mpkg", InstallPkg }
			};
		}

		/// <summary>
		/// Get the path to the component within the mounted DMG image
		/// </summary>
		/// <returns>The file to install.</returns>
		/// <param name="mountPoint">Mount point.</param>
		/// <param name="dmg">Path to the mounted DMG file - used only in the exception message when more than one installable
		/// file is found</param>
		/// <param name="extension">The install file's extension.</param>
		string GetFileToInstall (string mountPoint, string dmg, out string extension)
		{
			// Only top-level entries of the mount point are scanned, and each extension is
			// lowercased first. No match returns null, and a second match throws.
			string ret = null;
			extension = null;
			foreach (var file in Directory.EnumerateFileSystemEntries (mountPoint)) {
				string ext = Path.GetExtension (file).ToLower ();

				switch (ext) {
				case ".pkg":
				case ".app":
				case ".mpkg":
					if (!String.IsNullOrEmpty (ret))
						throw new InstallException (String.Format ("Multiple installable files in DMG '{0}'", dmg));
					ret = file;
					extension = ext;
					break;
				}
			}

			return ret;
		}

		string MountDmg (string path)
		{
			int exitCode;
			// -mountrandom creates a fresh mount directory under /tmp, -nobrowse keeps the volume
			// out of Finder, and -plist makes the output a property list that InstallDmg can
			// parse.
			string ret = CommonUtilities.RunCommand ("/usr/bin/hdiutil", out exitCode,
								 "attach", path, "-mountrandom", "/tmp", "-nobrowse", "-plist");

			if (exitCode != 0)
				throw new InstallException (String.Format ("Failed to attach DMG image '{0}'. Error code {1}.", path, exitCode));

			return ret;
		}

		void UnmountDmg (string mountpoint)
		{
			// Does nothing when no mount point was found, which is the case when mounting failed,
			// so InstallDmg's finally block can always call it.
			if (String.IsNullOrEmpty (mountpoint) || !Directory.Exists (mountpoint))
				return;

			int exitCode;
			string ret = CommonUtilities.RunCommand ("/usr/bin/hdiutil", out exitCode, "detach", mountpoint);
			// A failed detach is only logged, so it does not turn a finished installation into a
			// failure.
			if (exitCode != 0) {
				Log.Error ("Failed to unmount DMG. The installation will not be interrupted.");
				if (!String.IsNullOrEmpty (ret)) {
					Log.Info ("hdiutil output:");
					Log.Info (ret);
				}
			}
		}

		void InstallDmg (string path, bool needsPrivileges)
		{
			if (String.IsNullOrEmpty (path))
				throw new ArgumentNullException ("path");

			if (!Utilities.FileExists (path))
				throw new InstallException (String.Format ("DMG image '{0}' does not exist.", path));

			string dmgMountdir = null;
			try {
				string dmgMountInfo = MountDmg (path);
				if (String.IsNullOrEmpty (dmgMountInfo))
					throw new InstallException (String.Format ("Failed to read hdiutil output while mounting {0}.", path));

				PDictionary plist = null;
				PArray mountComponents = null;

				// The mount output lists attached entries under system-entities; entries without a
				// mount-point are skipped, and the first one that has one is used.
				if (Utilities.LoadPlistFromXml (dmgMountInfo, out plist))
					plist.TryGetValue<PArray> ("system-entities", out mountComponents);

				if (mountComponents == null)
					throw new InstallException (String.Format ("Unexpected hdiutil output format while mounting {0}. Output was {1}",
										   path, dmgMountInfo));

				foreach (PObject item in mountComponents) {
					plist = item as PDictionary;
					if (plist == null)
						continue;

					PString mountpoint;
					if (!plist.TryGetValue<PString> ("mount-point", out mountpoint) || mountpoint == null)
						continue;

					dmgMountdir = mountpoint.Value;
					break;
				}

				if (String.IsNullOrEmpty (dmgMountdir))
					throw new InstallException ("Failed to obtain DMG image mount point.");

				if (!Directory.Exists (dmgMountdir))
					throw new InstallException (String.Format ("DMG image mount point '{0}' does not exist.", dmgMountdir));

				string type;
				string installerPath = GetFileToInstall (dmgMountdir, path, out type);

				if (String.IsNullOrEmpty (installerPath))
					throw new InstallException (String.Format ("Installation of '{0}' failed - no installer file inside the image.", path));

				// The extension arrives lowercased from GetFileToInstall, so only these three
				// values can reach this switch.
				switch (type) {
				case ".pkg":
				case ".mpkg":
					InstallPkg (installerPath, needsPrivileges);
					break;

				case ".app":
					InstallApp (installerPath, needsPrivileges);
					break;

				default:
					throw new InvalidOperationException (String.Format ("Internal error: unsupported installer extension '{0}'", type));
				}
			} finally {
				// Unmount errors are logged and swallowed so they cannot replace an exception
				// thrown by the installation itself.
				try {
					UnmountDmg (dmgMountdir);
				} catch (Exception ex) {
					Log.Exception ("WARNING: failed to unmount DMG.", ex);
					Log.Info (String.Format ("Please file a bug report: {0}", Constants.FWLink.BugReport));
				}
			}
		}

		void InstallPkg (string path, bool needsPrivileges)
		{
			if (String.IsNullOrEmpty (path))
				throw new ArgumentNullException ("path");

			// Progress state shared with the line callback; its percentage only moves forward.
			var args = new Installer.InstallationProgressEventArgs {
				Percentage = 0,
				Message    = String.Empty
			};

			bool success = false;
			int exitCode;
			string processOutput;
			bool copied = false;

			// A directory here is a package bundle. When it carries an executable
			// InstallationCheck tool, that tool runs first, and a nonzero exit aborts before
			// anything is installed.
			if (Directory.Exists (path)) {
				// We received an app folder which contains an embedded pkg. This pkg must be executed from a writable directory, so copy it to a temp
				// dir before executing it.
				string activationTool = Path.Combine (path, "Contents", "Resources", "InstallationCheck");
				if (Utilities.IsFileExecutable (activationTool)) {
					processOutput = CommonUtilities.RunCommand (activationTool, out exitCode);
					if (exitCode != 0) {
						Log.Info ("Activation failed. Error code: {0}", exitCode);
						if (!String.IsNullOrEmpty (processOutput)) {
							Log.Info ("Activation output start");
							Log.Info (processOutput);
							Log.Info ("Activation output end");
						}
						throw new InstallException ("Activation failed");
					}

					string pkgname = Path.GetFileName (path);
					// The bundle is copied under BaseTempDirectory/packages with its own name, so
					// Foo.pkg becomes <temp>/packages/Foo.pkg.
					string tempPkgRoot = Path.Combine (Utilities.BaseTempDirectory, "packages");
					string tempPkgPath = Path.Combine (tempPkgRoot, pkgname);

					try {
						if (Directory.Exists (tempPkgPath) && !Utilities.DeleteDirectoryRecursively (tempPkgPath)) {
							// This can happen if the package does not have a receipt, and the copy was left there from a successful install of another copy
							// of the same package.
							// We ignore any errors here, because if it fails installation will probably fail (unless the app pre-check fails).
							var rnd = new Random ();
							// When a stale copy cannot be deleted, a random hex name is used
							// instead; a draw of 10000, for example, becomes "2710".
							tempPkgPath = Path.Combine (tempPkgRoot, rnd.Next (10000, Int32.MaxValue).ToString ("x"));
						}

						Utilities.CopyDirectory (path, tempPkgPath, true);

						// The check tool and its strings file are removed from the copy only, so
						// the installer run below works on a bundle without them, and the source
						// bundle is left as it was.
						activationTool = Path.Combine (tempPkgPath, "Contents", "Resources", "InstallationCheck");
						if (Utilities.FileExists (activationTool))
							File.Delete (activationTool);

						activationTool = activationTool + ".strings";
						if (Utilities.FileExists (activationTool))
							File.Delete (activationTool);

						// From here on, path names the temporary copy, which the finally block
						// deletes because copied is set.
						path = tempPkgPath;
						copied = true;
					} catch {
						// A partial copy is removed before the error propagates.
						if (Directory.Exists (tempPkgPath))
							Utilities.DeleteDirectoryRecursively (tempPkgPath);
						throw;
					}
				}
			}

			try {
				processOutput = Run (delegate (string line, Xamarin.Web.Installer.Installer.InstallationProgressEventArgs state) {
					if (String.IsNullOrEmpty (line))
						return;
					string msg = null;
					double perc = 0;

					// Substring offsets match the prefix lengths: "installer:%" has 11 characters,
					// so "installer:%42.5" yields 42.5; "installer:PHASE:" has 16 and
					// "installer:STATUS:" has 17.
					if (line.StartsWith ("installer:%", StringComparison.OrdinalIgnoreCase)) {
						if (!Double.TryParse (line.Substring (11), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out perc))
							Log.Info ("Installer passed unexpected percentage string: {0}", line);
					} else if (line.StartsWith ("installer:PHASE:", StringComparison.Ordinal)) {
						msg = line.Substring (16).Trim ();
						// Success is inferred only from these phrases in the -verboseR output, and
						// the exit code check below can still overrule it.
						if (msg.IndexOf ("software was successfully installed", StringComparison.OrdinalIgnoreCase) >= 0)
							success = true;
					} else if (line.IndexOf ("upgrade was successful", StringComparison.OrdinalIgnoreCase) >= 0) {
						success = true;
					} else if (line.StartsWith ("installer:STATUS:", StringComparison.OrdinalIgnoreCase)) {
						if (line.Length > 17)
							msg = line.Substring (17).Trim ();
					} else if (line.StartsWith ("installer: ", StringComparison.OrdinalIgnoreCase)) {
						Log.Warning ("Installer passed unexpected string: {0}", line);
					}

					bool update = false;
					// Progress is raised only when the message changes or the percentage rises, so
					// repeated or lower values send no event.
					if (msg != null && String.Compare (msg, state.Message, StringComparison.Ordinal) != 0) {
						state.Message = msg;
						update = true;
					}

					if (perc > state.Percentage) {
						state.Percentage = perc;
						update = true;
					}

					if (update)
						OnProgressUpdate (state);
				}, args, needsPrivileges, out exitCode, "/usr/sbin/installer", "-pkg", path, "-target", "/", "-verboseR");

				Log.Debug ("Installer finished with{0} success. Exit code was {1}", success ? String.Empty : "out", exitCode);
				// Int32.MinValue is treated as no exit code available, which leaves the parsed
				// success flag to decide. A nonzero code throws, and code 0 without a success
				// phrase is accepted with a warning.
				if (exitCode != Int32.MinValue) {
					if (exitCode != 0) {
						if (!String.IsNullOrEmpty (processOutput))
							Log.Error ("PKG installer failed with output: {0}", processOutput);
						throw new InstallException (String.Format ("Installer exited with error code {0}", exitCode));
					} else if (!success && exitCode == 0) {
						Log.Warning ("Possible problem with parsing installer output. Command completed successfully.");
						success = true;
					}
				}

				if (!success)
					throw new InstallException (String.Format ("Installation of '{0}' failed.", path));
			} finally {
				// Only the temporary copy is deleted; a package passed in directly is not removed
				// here.
				if (copied && !String.IsNullOrEmpty (path) && Directory.Exists (path)) {
					Utilities.DeleteDirectoryRecursively (path);
				}
			}
		}

		void InstallApp (string path, bool needsPrivileges)
		{
			if (String.IsNullOrEmpty (path))
				throw new ArgumentNullException ("path");

			char separator = Path.DirectorySeparatorChar;
			// The target is always the system /Applications folder, so /tmp/m/Foo.app installs to
			// /Applications/Foo.app.
			string applicationsDir = separator + "Applications";
			string appName = Path.GetFileName (path);
			string finalAppPath = Path.Combine (applicationsDir, appName);
			bool parentWritable = IsPathWritable (applicationsDir);
			// The current process's ids are read here so the chown below can hand an elevated copy
			// back to this uid and gid.
			uint uid = Mono.Unix.Native.Syscall.getuid ();
			uint gid = Mono.Unix.Native.Syscall.getgid ();

			Log.Debug ("Path {0} writable? {1}", applicationsDir, parentWritable);

			// Make backup of the original app
			if (Directory.Exists (finalAppPath)) {
				// The old app is renamed to a free backup name, and the backup is skipped when no
				// name is free.
				MakeDirectoryBackup (finalAppPath, FindApplicationBackupDirectoryName (applicationsDir, appName), parentWritable);
				// If the above function backs up the app by moving it, we need to refresh the _parentWritable_ variable
				if (!IsPathWritable (applicationsDir))
					parentWritable = false;
			}

			// Copy application to final destination
			bool elevate = needsPrivileges || !parentWritable;
			// Elevation is used when the caller asks for it or when this process cannot write to
			// /Applications.
			Log.Debug ("Installing application{0}", elevate ? " with privilege elevation." : "");
			string output = null;
			int exitCode;
			if (!elevate) {
				CommonUtilities.CopyDirectory (path, finalAppPath, true);
			} else {
				// cp -a copies the bundle into /Applications under its own name and preserves
				// attributes and symlinks.
				output = Run (null, path, elevate, out exitCode, "/bin/cp", "-a", path, applicationsDir);
				if (exitCode != 0) {
					if (!String.IsNullOrEmpty (output)) {
						Log.Debug ("cp output:");
						Log.Debug (output);
					}
					throw new InstallException ("Failed to copy application directory to its destination.");
				}
			}
			// A copy made without elevation already belongs to the current user, so ownership is
			// fixed only after an elevated copy, and the icon refresh runs once the user owns it.
			if (!elevate) {
				ForceAppIconsRefresh (finalAppPath);
				return;
			}

			// Fix ownership
			Log.Debug ("Chowning directory {0} to {1}:{2}", finalAppPath, uid, gid);
			// Runs as root to give the whole tree back to the uid:gid read at the start, for
			// example 501:20.
			output = Run (null, finalAppPath, true, out exitCode, "/usr/sbin/chown", "-R", String.Format ("{0}:{1}", uid, gid), finalAppPath);
			if (exitCode != 0) {
				if (!String.IsNullOrEmpty (output)) {
					Log.Debug ("chown output:");
					Log.Debug (output);
				}

				throw new InstallException ("Failed to change ownersip of application directory to the current user");
			}
			ForceAppIconsRefresh (finalAppPath);
		}

		/// <summary>
		/// Updates the bundle's timestamp, sets and then clears its user immutable flag, and
		/// touches its Info.plist. Each step only logs a failure, so an icon refresh never fails an
		/// install.
		/// </summary>
		void ForceAppIconsRefresh (string applicationPath)
		{
			// This is required for mac os x to notice that the application uses our new crazy icon.
			// If we don't do it, the icon will remain generic.

			int exitCode;
			string output;

			// the "touch" shouldn't be necessary, but it is kept just in case
			if (Directory.Exists (applicationPath)) {
				output = Run (null, applicationPath, false, out exitCode, "/usr/bin/touch", applicationPath);
				if (exitCode != 0) {
					Log.Error ("Failed to touch application directory");
					if (!String.IsNullOrEmpty (output))
						Log.Error ("touch app output:\n" + output);
				}

				output = Run (null, applicationPath, false, out exitCode, "/usr/bin/chflags", "uchg", applicationPath);
				if (exitCode != 0) {
					Log.Error ("Failed to set IMMUTABLE flag for application directory");
					if (!String.IsNullOrEmpty (output))
						Log.Error ("chflags output:\n" + output);
				}

				output = Run (null, applicationPath, false, out exitCode, "/usr/bin/chflags", "nouchg", applicationPath);
				if (exitCode != 0) {
					Log.Error ("Failed to unset IMMUTABLE flag for application directory");
					if (!String.IsNullOrEmpty (output))
						Log.Error ("chflags output:\n" + output);
				}
			}

			string plist = Path.Combine (applicationPath, "Contents", "Info.plist");
			if (File.Exists (plist)) {
				// for some reason, the previous steps weren't enough to get a new generated icon, so we touch the info.plist too
				output = Run (null, applicationPath, false, out exitCode, "/usr/bin/touch", plist);
				if (exitCode != 0) {
					Log.Error ("Failed to touch application plist file");
					if (!String.IsNullOrEmpty (output))
						Log.Error ("touch app/plist output:\n" + output);
				}
			}
		}

		void MakeDirectoryBackup (string source, string target, bool parentWritable)
		{
			// A null target, which FindApplicationBackupDirectoryName returns when it runs out of
			// names, skips the backup entirely.
			if (String.IsNullOrEmpty (target))
				return;

			Log.Debug ("Existing app will be backed up in '{0}'", target);

			var sourceInfo = new DirectoryInfo (source);
			var targetInfo = new DirectoryInfo (target);

			// A direct move is tried only when both /Applications and the app itself are writable,
			// and its failure is only logged. A failed elevated mv throws instead.
			if (parentWritable && IsPathWritable (source)) {
				try {
					sourceInfo.MoveTo (target);
				} catch (Exception ex) {
					Log.Exception ("Failed to create backup of previous version of the application.", ex, source, target);
				}
			} else {
				Log.Debug ("Making backup of application with privilege elevation.");

				int exitCode;
				string output = Run (null, source, true, out exitCode, "/bin/mv", "-f", source, target);

				if (exitCode != 0) {
					if (!String.IsNullOrEmpty (output)) {
						Log.Debug ("mv output:");
						Log.Debug (output);
					}
					throw new InstallException ("Failed to create backup of previous version of the application.");
				}
			}
		}

		bool IsPathWritable (string path)
		{
			if (!Directory.Exists (path))
				return false;

			var rnd = new Random ();
			// Probes by writing and then deleting a randomly named hidden file. Any write error
			// counts as not writable, and a probe file that cannot be deleted is ignored.
			string tempFile = Path.Combine (path, ".xamarinMacInstallerWriteTest." + rnd.Next ().ToString ("x"));
			try {
				File.WriteAllText (tempFile, "write test");
			} catch {
				return false;
			} finally {
				if (Utilities.FileExists (tempFile)) {
					try {
						File.Delete (tempFile);
					} catch {
					}
				}
			}

			return true;
		}

		string FindApplicationBackupDirectoryName (string parentPath, string appName)
		{
			var nameWithoutExt = Path.GetFileNameWithoutExtension (appName);
			// For Foo.app this tries "Foo (old).app", then "Foo (old 0).app" through "Foo (old
			// 19).app", and returns null when all 21 exist.
			string path = Path.Combine (parentPath, nameWithoutExt + " (old).app");
			if (!Directory.Exists (path))
				return path;

			for (int i = 0; i < 20; i++) {
				path = Path.Combine (parentPath, nameWithoutExt + " (old " + i + ").app");
				if (!Directory.Exists (path))
					return path;
			}

			Log.Error ("Unable to make backup of application '{0}' - too many old versions are present.", appName);
			return null;
		}

		string Run<T> (Action<string, T> lineProcessor, T state, bool needsPrivileges, out int exitCode, string command, params string[] args)
		{
			// auth is passed by reference, so an authorization that RunWithPrivileges creates or
			// replaces is kept for later privileged commands.
			return Utilities.RunWithPrivileges (lineProcessor, state, needsPrivileges, ref auth, out exitCode, command, args);
		}
	}
}
