/*
 * Finds the newest Java development kit unpacked under ~/Library/Developer/Xamarin/jdk by reading
 * each subfolder's release file, and reports an install when the offered version is newer.
 * Installing unpacks the archive into a folder whose name embeds the offered version. It then
 * registers the unpacked root as the preferred Java SDK through AndroidSdk and rewrites a
 * home-folder shell fragment that exports JAVA_HOME and PATH. The folder name is read back later:
 * when a release file has no build number, GetJDKVersion takes one from that name.
 */
using System;
using Xamarin.Installer.Common.Items;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using Xamarin.AndroidTools;

namespace Xamarin.Web.Installer.Installer
{
	public class MicrosoftOpenJDK : BaseSoftwareItem
	{
		const string ProductName = "OpenJDK";
		const string DestDirBaseName = "microsoft_dist_openjdk_";
		const string ShellConfigFragmentName = ".ms_openjdk_config";

		static readonly string BaseInstallationPath;
		static readonly string ShellConfigFragmentPath;
		static readonly Regex DirRegex;

		public override string ShortServerName => "Microsoft";

		protected override string IconBaseName => "msopenjdk";

		static MicrosoftOpenJDK ()
		{
			BaseInstallationPath = Path.Combine (Utilities.HomeDirectory, "Library", "Developer", "Xamarin", "jdk");
			ShellConfigFragmentPath = Path.Combine (Utilities.HomeDirectory, ShellConfigFragmentName);
			DirRegex = new Regex ($".*{DestDirBaseName}([\\d.]+)", RegexOptions.Compiled);

			JdkProperties.ValidateBeforeQuery = true;
		}

		public override bool NeedsUpdate ()
		{
			NeedsInstall = true;
			IsInstalled = false;
			InstalledVersion = null;

			Log.Info (String.Format ("Checking whether {0} needs update/installation", ProductName));

			Version pkgVersion;
			// An unparsable offered version forces an install without scanning. A missing base
			// folder keeps the reset defaults: not installed and needing install.
			if (!Version.TryParse (Info.Version, out pkgVersion)) {
				Log.Error (String.Format ("Failed to parse {0} update version from '{1}'", ProductName, Info.Version));
				NeedsInstall = true;
			} else if (!Directory.Exists (BaseInstallationPath)) {
				Log.Debug (String.Format ("Base {0} installation directory {1} does not exist", ProductName, BaseInstallationPath));
			} else {
				Version newestInstalledVersion = null;
				string newestInstalledDir = null;

				foreach (var installationDir in Directory.EnumerateDirectories (BaseInstallationPath, "*", SearchOption.TopDirectoryOnly)) {
					Version installedVersion;
					if (GetJDKVersion (installationDir, out installedVersion)) {
						if (newestInstalledVersion == null || newestInstalledVersion < installedVersion) {
							newestInstalledVersion = installedVersion;
							newestInstalledDir = installationDir; 
						}
					}
				}

				if (newestInstalledVersion != null) {
					NeedsInstall = newestInstalledVersion < pkgVersion;
					IsInstalled = true;
					InstalledVersion = newestInstalledVersion;
				}
			}
				
			if (NeedsInstall) {
				Log.Info (String.Format ("{0} {1} needs to be installed.", ProductName, Info.Version));
			}

			return NeedsInstall;
		}

		protected override bool CustomArchiveInstallation (string file, bool needsAdminRights)
		{
			// Installer does not know about this product's folder path naming schema, therefore must handle it here.
			var dest = Path.Combine (BaseInstallationPath, $"{DestDirBaseName}{Info.Version}");

			// dest carries Info.Version in its name, which lets DirRegex in GetJDKVersion recover
			// a build number from it.
			if (!Directory.Exists (dest))
				Directory.CreateDirectory (dest);

			// Unzip's result becomes the kit root for the preferred SDK and for JAVA_HOME. An
			// empty result aborts with InstallException instead of returning false.
			var rootJavaDir = Utilities.Unzip (dest, file, null, true);
			if (string.IsNullOrEmpty (rootJavaDir)) {
				Log.Error ($"{ProductName} installation failed in directory {dest}");
				throw new InstallException ($"Failed to unzip {ProductName}");
			}

			Log.Info($"{ProductName} installed in directory {dest}, setting the location as the preferred JDK for Visual Studio");
			AndroidSdk.SetPreferredJavaSdkPath (rootJavaDir);

			Log.Info($"Creating shell configuration file in {ShellConfigFragmentPath} to make {ProductName} available to shell users");
			Log.Info($"In order to use this configuration add the following statement to your shell startup script (e.g. .bashrc): source ~/{ShellConfigFragmentName}");
			// FileMode.Create truncates any existing fragment, so only the latest install's path
			// remains. UTF8Encoding(false) writes no byte-order mark, which a shell sourcing the
			// file would otherwise read as part of the first line.
			using (var fileStream = File.Open (ShellConfigFragmentPath, FileMode.Create, FileAccess.Write))
			using (var sw = new StreamWriter (fileStream, new UTF8Encoding (false))) {
				sw.WriteLine ("# Note that this file will be overwritten by the Visual Studio for Mac installer/updater whenever OpenJDK is updated by it!");
				sw.WriteLine ($"export JAVA_HOME=\"{rootJavaDir}\"");
				sw.WriteLine ($"export PATH=\"{Path.Combine (rootJavaDir, "bin")}:$PATH\"");
			};
			return true;
		}

		/// <summary>
		/// Joins JAVA_VERSION and BUILD_NUMBER from the folder's release file into one Version. A
		/// missing or empty file, a repeated key, or a joined string that cannot parse returns
		/// false, and the caller then skips the folder.
		/// </summary>
		bool GetJDKVersion (string directory, out Version version)
		{
			version = null;

			Log.Debug ($"Detecting {ProductName} version in {directory}");

			var releaseFile = Path.Combine (directory, "release");
			if (!File.Exists (releaseFile)) {
				Log.Debug ($"Missing {ProductName} release info in {directory}");
				return false;
			}

			var lines = File.ReadAllLines (releaseFile);
			if (lines == null || lines.Length == 0) {
				Log.Debug ($"Invalid {ProductName} release info in {releaseFile}");
				return false;
			}

			string versionString = null;
			string buildNumber = null;

			foreach (var line in lines) {
				// Scanning stops once both values are found, so repeats after that point go
				// undetected.
				if (!string.IsNullOrEmpty (versionString) && !string.IsNullOrEmpty (buildNumber))
					break;
				
				var l = line.Trim ();
				if (string.IsNullOrEmpty (l))
					continue;

				if (l.StartsWith ("JAVA_VERSION", StringComparison.Ordinal)) {
					if (!string.IsNullOrEmpty (versionString)) {
						Log.Warning ($"{ProductName} base version specified more than once in {releaseFile}, ignoring this {ProductName} instance");
						return false;
					}
					versionString = GetUnquotedReleaseValue (l);
				}
				if (l.StartsWith ("BUILD_NUMBER", StringComparison.Ordinal)) {
					if (!string.IsNullOrEmpty (buildNumber)) {
						Log.Warning ($"{ProductName} build number specified more than once in {releaseFile}, ignoring this {ProductName} instance");
						return false;
					}
					buildNumber = GetUnquotedReleaseValue (l);
				}
			}

			// Unfortunately, the JDK package does not include the full version in BUILD_NUMBER but mushes it next
			// to JAVA_VERSION, like so: 1.8.0_102-msopenjdk. Very much contrary to what's documented here: 
			// https://docs.oracle.com/javase/8/docs/technotes/guides/jar/jar.html#Version_Numbering. Therefore, as
			// a last resort, resort to directory name pattern matching and hope it will be discontinued in the future.
			if (!string.IsNullOrEmpty (versionString) && string.IsNullOrEmpty (buildNumber)) {
				Log.Debug ($"Trying to get {ProductName} build number from the directory name since relase information misses this bit");

				var match = DirRegex.Match (directory);
				Version appendedBugNumber;
				if (match.Success && match.Groups.Count >= 2 && Version.TryParse (match.Groups [1].Value, out appendedBugNumber) && appendedBugNumber.Revision != -1)
					buildNumber = appendedBugNumber.Revision.ToString ();

				if (string.IsNullOrEmpty (buildNumber)) {
					Log.Warning ($"Unable to obtain {ProductName} build number for instance found in {directory}, will default to 0");
					buildNumber = "0";
				}
			}

			// Without JAVA_VERSION the string starts with a dot, such as ".7", which fails to
			// parse, so a build number alone is not accepted.
			if (!Version.TryParse ($"{versionString}.{buildNumber}", out version)) {
				Log.Warning ($"Unable to parse {ProductName} version string '{versionString}.{buildNumber}' read from {releaseFile}, ignoring this {ProductName} instance");
				return false;
			} 

			return true;
		}

		/// <summary>
		/// Returns the text after '=' with its quotes removed, or null when there is no '='. In
		/// JAVA_VERSION="1.8.0" the quotes sit at indexes 13 and 19, giving Substring(14, 5) =
		/// "1.8.0". For unquoted BUILD_NUMBER=5, the start falls back to the '=' and the end to the
		/// last character, giving "5".
		/// </summary>
		string GetUnquotedReleaseValue (string variable)
		{
			var varSepIndex = variable.IndexOf ('=');
			if (varSepIndex < 0) {
				Log.Debug ($"Invalid line format in {ProductName} release file: {variable}");
				return null;
			}

			var fromIndex = variable.IndexOf ('"', varSepIndex);
			int toIndex = -1;

			if (fromIndex >= 0)
				toIndex = variable.IndexOf ('"', fromIndex + 1);
			else 
				fromIndex = varSepIndex;

			if (toIndex > 0)
				toIndex--;
			else 
				toIndex = variable.Length - 1;

			return variable.Substring (fromIndex + 1, Math.Abs (toIndex - fromIndex));
		}
	}
}
