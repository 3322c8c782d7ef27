// Replacement of the outside installer common library (small working stand-in): runs commands (macOS tools missing here run from stubs/macos-tools), copies, moves and deletes folders.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Xamarin.Installer.Common
{
	public delegate void StartInfoConfigurator (ProcessStartInfo psi);

	public static class CommonUtilities
	{
		static string toolsDir;
		static bool toolsDirSearched;

		public static string RunCommand (string path, out int exitCode, params string[] args)
		{
			return RunCommand (null, path, out exitCode, false, null, args);
		}

		public static string RunCommand (string path, out int exitCode, bool redirectErrorOutput, params string[] args)
		{
			return RunCommand (null, path, out exitCode, redirectErrorOutput, null, args);
		}

		/// <summary>
		/// Same as the out form; its configure callback has its own delegate type, since C# cannot overload
		/// on ref against out alone.
		/// </summary>
		public static string RunCommand (string workingDirectory, string path, ref int exitCode, bool redirectErrorOutput, StartInfoConfigurator configure, params string[] args)
		{
			string ret = RunCommand (workingDirectory, path, out int code, redirectErrorOutput, configure == null ? null : psi => configure (psi), args);
			exitCode = code;
			return ret;
		}

		public static string RunCommand (string workingDirectory, string path, out int exitCode, bool redirectErrorOutput = true, Action<ProcessStartInfo> configure = null, params string[] args)
		{
			return Run (workingDirectory, path, out exitCode, redirectErrorOutput, configure, null, args);
		}

		/// <summary>
		/// Starts the process (or the stand-in of a macOS tool this machine lacks), hands each output line to
		/// <paramref name="lineProcessor"/> as it arrives and returns the whole output. Standard error joins
		/// the output when <paramref name="redirectErrorOutput"/> is set. A command that cannot be found
		/// returns null with exit code 127.
		/// </summary>
		internal static string Run (string workingDirectory, string path, out int exitCode, bool redirectErrorOutput, Action<ProcessStartInfo> configure, Action<string> lineProcessor, string[] args)
		{
			if (String.IsNullOrEmpty (path))
				throw new ArgumentNullException (nameof (path));

			string exe = ResolveCommand (path);
			if (exe == null) {
				Logger.Warn ("Command '{0}' not found", path);
				exitCode = 127;
				return null;
			}

			var psi = new ProcessStartInfo (exe) {
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			if (!IsExecutable (exe)) {
				psi.FileName = "/bin/sh";
				psi.ArgumentList.Add (exe);
			}
			foreach (string a in args ?? new string [0])
				if (a != null)
					psi.ArgumentList.Add (a);
			if (!String.IsNullOrEmpty (workingDirectory))
				psi.WorkingDirectory = workingDirectory;
			if (toolsDir != null)
				psi.Environment ["MACOS_TOOLS_DIR"] = toolsDir;
			configure?.Invoke (psi);

			var output = new StringBuilder ();
			var errors = new StringBuilder ();
			Logger.Log ("Running: {0} {1}", exe, String.Join (" ", psi.ArgumentList));
			using (var p = new Process { StartInfo = psi }) {
				p.OutputDataReceived += (s, e) => {
					if (e.Data == null)
						return;
					lock (output)
						output.Append (e.Data).Append ('\n');
					lineProcessor?.Invoke (e.Data);
				};
				p.ErrorDataReceived += (s, e) => {
					if (e.Data == null)
						return;
					lock (output)
						(redirectErrorOutput ? output : errors).Append (e.Data).Append ('\n');
				};
				p.Start ();
				// The child must not read the commands typed to this program.
				if (psi.RedirectStandardInput)
					p.StandardInput.Close ();
				if (psi.RedirectStandardOutput)
					p.BeginOutputReadLine ();
				if (psi.RedirectStandardError)
					p.BeginErrorReadLine ();
				p.WaitForExit ();
				exitCode = p.ExitCode;
			}
			if (exitCode != 0 && errors.Length > 0)
				Logger.Log ("{0} exited with {1}: {2}", exe, exitCode, errors.ToString ().Trim ());
			return output.ToString ();
		}

		/// <summary>
		/// An absolute path that exists is used as given. Otherwise the stand-in of the same file name from
		/// stubs/macos-tools is used, and failing that the same name on PATH.
		/// </summary>
		internal static string ResolveCommand (string path)
		{
			if (!Path.IsPathRooted (path) || File.Exists (path))
				return path;

			string name = Path.GetFileName (path);
			string dir = FindToolsDirectory ();
			if (dir != null && File.Exists (Path.Combine (dir, name)))
				return Path.Combine (dir, name);

			foreach (string d in (Environment.GetEnvironmentVariable ("PATH") ?? "").Split (Path.PathSeparator)) {
				if (d.Length > 0 && File.Exists (Path.Combine (d, name)))
					return Path.Combine (d, name);
			}
			return null;
		}

		/// <summary>
		/// MACOS_TOOLS_DIR when set, else the first folder holding stubs/macos-tools found walking up from
		/// the program's folder (then from the current folder), else the stubs/macos-tools this library
		/// was built from (for builds whose output lies outside the source tree).
		/// </summary>
		public static string FindToolsDirectory ()
		{
			if (toolsDirSearched)
				return toolsDir;

			string env = Environment.GetEnvironmentVariable ("MACOS_TOOLS_DIR");
			if (!String.IsNullOrEmpty (env) && Directory.Exists (env))
				toolsDir = Path.GetFullPath (env);
			foreach (string start in new [] { AppContext.BaseDirectory, Directory.GetCurrentDirectory () }) {
				for (var d = new DirectoryInfo (start); toolsDir == null && d != null; d = d.Parent) {
					string candidate = Path.Combine (d.FullName, "stubs", "macos-tools");
					if (Directory.Exists (candidate))
						toolsDir = candidate;
				}
			}
			if (toolsDir == null) {
				string built = typeof (CommonUtilities).Assembly.GetCustomAttributes<AssemblyMetadataAttribute> ().FirstOrDefault (a => a.Key == "MacOSToolsDir")?.Value;
				if (!String.IsNullOrEmpty (built) && Directory.Exists (built))
					toolsDir = Path.GetFullPath (built);
			}
			toolsDirSearched = true;
			return toolsDir;
		}

		static bool IsExecutable (string path)
		{
			try {
				return !File.Exists (path) || (File.GetUnixFileMode (path) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
			} catch (Exception) {
				return true;
			}
		}

		public static bool DeleteDirectoryRecursively (string path, bool throwOnError = false)
		{
			try {
				if (Directory.Exists (path))
					Directory.Delete (path, true);
				return true;
			} catch (Exception ex) {
				if (throwOnError)
					throw;
				Logger.Warn ("Failed to delete directory '{0}': {1}", path, ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Copies a tree, recreating symbolic links as links; existing files are replaced only with
		/// <paramref name="overwrite"/>.
		/// </summary>
		public static void CopyDirectory (string sourceDirName, string destDirName, bool overwrite = false)
		{
			var source = new DirectoryInfo (sourceDirName);
			if (!source.Exists)
				throw new DirectoryNotFoundException ($"Source directory '{sourceDirName}' does not exist");

			Directory.CreateDirectory (destDirName);
			foreach (FileSystemInfo entry in source.EnumerateFileSystemInfos ()) {
				string target = Path.Combine (destDirName, entry.Name);
				if (entry.LinkTarget != null) {
					if (File.Exists (target) || Directory.Exists (target)) {
						if (!overwrite)
							continue;
						if (Directory.Exists (target) && new DirectoryInfo (target).LinkTarget == null)
							Directory.Delete (target, true);
						else
							File.Delete (target);
					}
					File.CreateSymbolicLink (target, entry.LinkTarget);
				} else if (entry is DirectoryInfo)
					CopyDirectory (entry.FullName, target, overwrite);
				else if (overwrite || !File.Exists (target))
					File.Copy (entry.FullName, target, true);
			}
		}

		/// <summary>
		/// Moves (or, without <paramref name="move"/>, copies) the tree into the destination, merging with
		/// what is there. With <paramref name="createSourceDirRootAtDestination"/> the source folder itself
		/// is put inside the destination.
		/// </summary>
		public static void MoveDirectory (string sourceDirName, string destDirName, bool move = true, bool overwrite = false, bool createSourceDirRootAtDestination = false)
		{
			if (createSourceDirRootAtDestination)
				destDirName = Path.Combine (destDirName, Path.GetFileName (Path.TrimEndingDirectorySeparator (sourceDirName)));

			if (move && !Directory.Exists (destDirName)) {
				try {
					Directory.CreateDirectory (Path.GetDirectoryName (Path.GetFullPath (destDirName)));
					Directory.Move (sourceDirName, destDirName);
					return;
				} catch (IOException) {
					// Another file system: copy, then delete below.
				}
			}
			CopyDirectory (sourceDirName, destDirName, overwrite);
			if (move)
				DeleteDirectoryRecursively (sourceDirName, true);
		}
	}

	public static class Extensions
	{
		public static string SafeTrim (this string s)
		{
			return s?.Trim ();
		}

		/// <summary>
		/// Copy of the version with the unset build and revision parts as 0, e.g. 27.0 gives 27.0.0.0.
		/// </summary>
		public static Version CloneFillWithZeros (this Version v)
		{
			if (v == null)
				return null;
			return new Version (v.Major, Math.Max (v.Minor, 0), Math.Max (v.Build, 0), Math.Max (v.Revision, 0));
		}

		/// <summary>
		/// Copy of the version with each part given as zero or more put in place of the version's own,
		/// and the parts still unset left out, so the result is a valid Version (2.3.1 with revision 45
		/// gives 2.3.1.45; 2.3 with revision 45 gives 2.3.0.45).
		/// </summary>
		public static Version CloneValidVersion (this Version v, int major = -1, int minor = -1, int build = -1, int revision = -1)
		{
			if (v == null)
				return null;
			int [] parts = { major >= 0 ? major : v.Major, minor >= 0 ? minor : v.Minor, build >= 0 ? build : v.Build, revision >= 0 ? revision : v.Revision };
			int count = parts [3] >= 0 ? 4 : parts [2] >= 0 ? 3 : 2;
			for (int i = 0; i < count; i++)
				parts [i] = Math.Max (parts [i], 0);
			return count == 4 ? new Version (parts [0], parts [1], parts [2], parts [3]) : count == 3 ? new Version (parts [0], parts [1], parts [2]) : new Version (parts [0], parts [1]);
		}
	}

	public static class Helpers
	{
		public static string HomeDirectory => Environment.GetEnvironmentVariable ("HOME") ?? Environment.GetFolderPath (Environment.SpecialFolder.UserProfile);

		/// <summary>
		/// The macOS per-user application data folder, ~/Library/Application Support.
		/// </summary>
		public static string UserApplicationDataPath => Path.Combine (HomeDirectory, "Library", "Application Support");
	}
}
