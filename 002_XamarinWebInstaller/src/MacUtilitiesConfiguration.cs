/*
 * Supplies the Mac-specific settings and file operations for the installer: fixed cache, log, data
 * and first-run folders, the strings provider behind the product names and download locations, and
 * the table of installable item types. Folder paths are fixed once per process by the static
 * constructor, while the strings provider and per-user paths are set per instance. ValidateFile
 * picks a checker by file extension, and each checker runs a system tool (hdiutil, tar or bzip2)
 * and judges its exit code and output. FileExists, IsSpecialFile, CopySpecialFile and CopySymlink
 * work together through Mono.Posix stat calls, so that symbolic links are recreated rather than
 * copied as the files they point to. MakeFileExecutable and SetFileAttributes apply Unix
 * permission bits with chmod.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using Mono.Unix;

using Xamarin.Installer.Common;
using Xamarin.Installer.Common.Resources.OperatingSystems.MacOS;
using Xamarin.MacDev;

using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer.Resources;

using PlatformID = System.PlatformID;

namespace Xamarin.Web.Installer
{
	public class MacUtilitiesConfiguration: UtilitiesConfiguration
	{
		/// <summary>
		/// All three execute bits must be set for a file to count as executable, so a file with
		/// mode 0700 or 0750 fails IsFileExecutable.
		/// </summary>
		const FileAccessPermissions EXECUTABLE_MASK =
			(FileAccessPermissions.UserExecute | FileAccessPermissions.GroupExecute | FileAccessPermissions.OtherExecute);
		
		readonly static MacInstallationArchiveHandler archiveHandler;
		readonly static List <Assembly> resourceAssemblies;

		IProductStringsProvider stringsProvider;
		readonly static string temporaryDir;
		readonly static string frcPath;
		readonly static OperatingSystemInfo osinfo;

		string logFilesPath;
		string localBasePath;

		public override string ProductName {
			get { return stringsProvider.ProductName; }
		}
		
		public override List <Assembly> ResourceAssemblies {
			get { return resourceAssemblies; }
		}
		
		public override string TemporaryDirectory {
			get { return temporaryDir; }
		}
		
		public override OperatingSystemInfo OSInformation {
			get { return osinfo; }
		}
		
		public override string LogFilesPath {
			get { return logFilesPath; }
		}
		
		public override string ManifestResourceNamespace {
			get { return stringsProvider.ManifestResourceNamespace; }
		}
		
		public override string LicenseResourceExtension {
			get {
				return ".txt";
			}
		}

		public override string ManifestDownloadRelativeURL {
			get { return stringsProvider.ManifestDownloadRelativeURL; }
		}

		public override string SizesDownloadRelativeURL {
			get { return stringsProvider.SizesDownloadRelativeURL; }
		}

		public override string LocalBasePath {
			get { return localBasePath; }
		}
		
		public override string SizesResourceName {
			get { return stringsProvider.SizesResourceName; }
		}
		
		public override string ManifestResourceName {
			get { return stringsProvider.ManifestResourceName; }
		}
		
		public override InstallationArchiveHandler ArchiveHandler {
			get { return archiveHandler; }
		}
		
		public override string BaseTempSubdirectory {
			get { return stringsProvider.InstallerFlavorName; }
		}
		
		/// <summary>
		/// The static constructor runs before any instance initializer, so frcPath is already set
		/// when this default is read.
		/// </summary>
		public override string FirstRunContentLocation { get; } = frcPath;
		
		static MacUtilitiesConfiguration ()
		{
			// Shared per-user cache folder under ~/Library/Caches, the same for every instance.
			temporaryDir = Path.Combine (Utilities.HomeDirectory, "Library", "Caches", "XamarinInstaller");
			// Starts from the root separator, so this is the machine-wide /Library folder and not
			// the user's own.
			frcPath = Path.Combine (Path.DirectorySeparatorChar.ToString (), "Library", "Xamarin", "FirstRunContent");
			osinfo = new MacOperatingSystemInfo ();
			
			archiveHandler = new MacInstallationArchiveHandler ();
			// Entry assembly first, then the assembly holding this class.
			resourceAssemblies = new List <Assembly> {
				Assembly.GetEntryAssembly (),
				Assembly.GetExecutingAssembly ()
			};
		}

		/// <summary>
		/// Maps item keys to the types that handle them. Plain indexer assignment replaces any
		/// existing entry for a key instead of throwing on a duplicate.
		/// </summary>
		public override void RegisterSoftwareItemHandlers (System.Collections.Generic.Dictionary <string,System.Type> handlers)
		{
			if (handlers == null)
				throw new System.ArgumentNullException (nameof (handlers));

			handlers ["MONO"] = typeof (MonoSoftwareItem);
			handlers ["XIOS"] = typeof (MonoTouchSoftwareItem);
			handlers ["XAMMAC"] = typeof (XamarinMacSoftwareItem);
			handlers ["VisualStudioMac"] = typeof (VisualStudioMacSoftwareItem);
			handlers ["DotNetCore20"] = typeof (DotnetCore20);
			handlers ["OpenJDK"] = typeof (MicrosoftOpenJDK);
		}

		public MacUtilitiesConfiguration () : base ()
		{
			// The fallback below applies only if InitProduct left stringsProvider null. It must
			// come before localBasePath, which reads InstallerFlavorName from the provider.
			InitProduct ();
			if (stringsProvider == null)
				stringsProvider = new UniversalProductStringsProvider (System.PlatformID.MacOSX);
			localBasePath = Path.Combine (Utilities.UserApplicationDataPath, "Xamarin", stringsProvider.InstallerFlavorName);
			logFilesPath = Path.Combine (Utilities.HomeDirectory, "Library", "Logs", "VisualStudioInstaller");
		}
	
		bool ValidateDmg (string path)
		{
			Log.Info ("Validating DMG archive '{0}'", path);

			int pexit;
			// hdiutil verify with -plist reports its result as an XML property list, which is
			// parsed below.
			string msg = CommonUtilities.RunCommand ("/usr/bin/hdiutil", out pexit, "verify", path, "-plist");
			if (pexit != 0) {
				Log.Error ("Failed to verify DMG image '{0}'. Error code {1}.", path, pexit);
				if (!string.IsNullOrEmpty (msg))
					Log.Error ("Output: {0}", msg);
				return false;
			}

			if (string.IsNullOrEmpty (msg)) {
				Log.Error ("hdiutil output was null or empty. Failed to read.");
				return false;
			}

			PDictionary properties = null;

			if (!Utilities.LoadPlistFromXml (msg, out properties)) {
				Log.Error ("hdiutil returned data in unexpected format. Unable to verify '{0}'. Output was {1}", path, msg);
				return false;
			}

			PDictionary calculated;
			// The plist must hold both a "calculated" and an "expected" dictionary, each with a
			// "Checksum Value" string. A missing piece at any level counts as invalid.
			if (!properties.TryGetValue ("calculated", out calculated) || calculated == null) {
				Log.Error ("hdiutil did not return the calculated checksum of the '{0}' archive", path);
				return false;
			}

			PDictionary expected;
			if (!properties.TryGetValue ("expected", out expected) || expected == null) {
				Log.Error ("hdiutil did not return the expected checksum of the '{0}' archive", path);
				return false;
			}

			PString cs;
			if (!calculated.TryGetValue ("Checksum Value", out cs) || cs == null) {
				Log.Error ("hdiutil did not return value for calculated checksum of the '{0}' archive", path);
				return false;
			}

			PString es;
			if (!expected.TryGetValue ("Checksum Value", out es) || es == null) {
				Log.Error ("hdiutil did not return value for expected checksum of the '{0}' archive", path);
				return false;
			}

			// The image is valid only if the two checksum strings match exactly under ordinal
			// comparison.
			return string.Compare (cs.Value, es.Value, System.StringComparison.Ordinal) == 0;
		}

		bool ValidatePkg (string path)
		{
			Log.Info ("Validating PKG archive '{0}'", path);
			
			// We might be dealing with a symlink-ed directory here
			if (Directory.Exists (path)) {
				// A package that is a directory on disk can't be listed with tar, so it is
				// reported as invalid rather than passed.
				Log.Info (
					"Package '{0}' is a directory, not performing any validation and assuming it is invalid.", path);
				return false;
			}

			int pexit;
			// tar -t lists the archive members without extracting them, so a zero exit code plus a
			// non-empty listing is taken as proof the package is readable.
			string msg = CommonUtilities.RunCommand ("/usr/bin/tar", out pexit, "-t", "-f", path);
			
			if (pexit != 0) {
				Log.Error ("Failed to verify PKG archive '{0}'. Error code {1}.", path, pexit);
				if (!string.IsNullOrEmpty (msg))
					Log.Error ("Output: {0}", msg);
				return false;
			}

			if (string.IsNullOrEmpty (msg)) {
				Log.Error ("PKG archive '{0}' appears to be empty.", path);
				return false;
			}

			return true;
		}

		bool ValidateBz2 (string path)
		{
			Log.Info ("Validating bzip2 archive '{0}'", path);
			
			int pexit;
			// bzip2 -t tests integrity without writing output, so only the exit code is checked.
			CommonUtilities.RunCommand ("/usr/bin/bzip2", out pexit, "-t", path);

			if (pexit != 0) {
				Log.Error ("Failed to verify bzip2 archive '{0}'. Error code {1}.", path, pexit);
				return false;
			}

			return true;
		}

		/// <summary>
		/// The return value tells whether a checker exists for the extension, and isValid holds
		/// that checker's verdict. A missing path or an unknown extension returns false with
		/// isValid false. For example, "Tools.PKG" lowercases to ".pkg" and goes to ValidatePkg.
		/// </summary>
		public override bool ValidateFile (string path, out bool isValid)
		{
			isValid = false;

			// Directories are let through so that ValidatePkg can report directory packages as
			// invalid.
			if (string.IsNullOrEmpty (path) || (!FileExists (path, true) && !Directory.Exists(path)))
				return false;

			bool validated = false;

			string extension = Path.GetExtension (path);

			if (!string.IsNullOrEmpty (extension))
				extension = extension.ToLowerInvariant ();

			switch (extension) {
				case ".dmg":
					validated = true;
					isValid = ValidateDmg (path);
					break;

				case ".pkg":
				case ".mpkg":
					validated = true;
					isValid = ValidatePkg (path);
					break;

				case ".bz2":
					validated = true;
					isValid = ValidateBz2 (path);
					break;
			}

			if (validated)
				Log.Info ("Archive '{0}' is {1}valid.", path, isValid ? string.Empty : "in");

			return validated;
		}

		public override bool IsFileExecutable (string binaryPath, string name = null, bool silent = false)
		{
			if (string.IsNullOrEmpty (binaryPath))
				throw new System.ArgumentNullException (binaryPath);

			if (string.IsNullOrEmpty (name))
				name = binaryPath;

			// FileExists follows symlinks here, so a link to an existing file passes, but
			// UnixFileInfo below still has to see a regular file.
			if (!FileExists (binaryPath, true)) {
				if (!silent)
					Log.Info ("{0} binary not found at '{1}'", name, binaryPath);
				return false;
			}

			var ufi = new UnixFileInfo (binaryPath);
			if (!ufi.IsRegularFile || ((ufi.FileAccessPermissions & EXECUTABLE_MASK) != EXECUTABLE_MASK)) {
				if (!silent)
					Log.Info ("{0} binary '{1}' is not executable", name, binaryPath);
				return false;
			}

			return true;
		}

		public override bool IsSpecialFile (string filePath)
		{
			if (!FileExists (filePath))
				return false;

			Mono.Unix.Native.Stat sbuf;
			bool exception;
			// When GetFileStat fails, it throws only if it signalled an exception. Any other
			// failure simply means the path is not special.
			if (!Utilities.GetFileStat (filePath, out sbuf, out exception)) {
				if (exception)
					throw new System.InvalidOperationException (string.Format ("Could not check the type of file '{0}'.", filePath));
				return false;
			}

			// Keep synchronized with CopySpecialFile below as to what file types are supported
			return sbuf.IsSymlink () || sbuf.IsBlockDevice () || sbuf.IsCharacterDevice () || sbuf.IsFIFO () || sbuf.IsSocket ();
		}

		public override bool FileExists (string filePath, bool followSymlinks = true)
		{
			// When links are not followed, the base check alone decides.
			bool ret = base.FileExists (filePath, followSymlinks);
			if (!followSymlinks)
				return ret;

			Mono.Unix.Native.Stat sbuf;
			// When following links, the result comes from this stat and not from the base check.
			if (!Utilities.GetFileStat (filePath, out sbuf, out ret))
				return false;

			if (!sbuf.IsSymlink ())
				return true;

			// stat *also* works on symlinks, but returns info on symlink destination
			if (Mono.Unix.Native.Syscall.stat (filePath, out sbuf) != 0)
				return false;

			return true;
		}

		public override void CopySpecialFile (string source, string target)
		{
			// A source that doesn't resolve is skipped silently, while an existing target is
			// removed before copying.
			if (!FileExists (source, true))
				return;

			if (FileExists (target, true))
				File.Delete (target);

			Mono.Unix.Native.Stat sbuf;
			// lstat reads the entry itself instead of its destination, which is what allows a link
			// to be recognised here.
			if (Mono.Unix.Native.Syscall.lstat (source, out sbuf) != 0) {
				Log.Error ("Stat failed for file '{0}'. {1}", source, Mono.Unix.Native.Stdlib.strerror (Mono.Unix.Native.Stdlib.GetLastError ()));
				throw new System.InvalidOperationException (string.Format ("Could not check the type of file '{0}'.", source));
			}

			if (sbuf.IsSymlink ()) {
				CopySymlink (source, target);
				return;
			}

			// Keep synchronized with IsSpecialFile above as to what file types are supported
			throw new System.InvalidOperationException ("Unsupported special file type.");
		}

		void CopySymlink (string source, string target)
		{
			// readlink fills this buffer with the link text as stored, so a relative link stays
			// relative in the copy.
			System.Text.StringBuilder symlinkTarget = new System.Text.StringBuilder (2048);
			if (Mono.Unix.Native.Syscall.readlink (source, symlinkTarget) == -1)
				throw new System.InvalidOperationException (string.Format ("Failed to read symbolic link '{0}'. {1}", source, Mono.Unix.Native.Stdlib.strerror (Mono.Unix.Native.Stdlib.GetLastError ())));

			// Links are not followed, so a link whose destination is gone is removed too.
			if (FileExists (target, false))
				File.Delete (target);

			if (Mono.Unix.Native.Syscall.symlink (symlinkTarget.ToString (), target) == -1)
				throw new System.InvalidOperationException (string.Format ("Failed to create symbolic link '{0}' -> '{1}'. {2}", target, symlinkTarget.ToString (), Mono.Unix.Native.Stdlib.strerror (Mono.Unix.Native.Stdlib.GetLastError ())));
		}
		
		public override IImageResourceProvider GetImageResourceProvider ()
		{
			return new MacImageResourceProvider ();
		}
		
		public override void MakeFileExecutable (string binaryPath)
		{
			if (!FileExists (binaryPath))
				return;

			// Mode 0755: owner read, write and execute, and read plus execute for group and
			// others.
			var perms = Mono.Unix.Native.FilePermissions.S_IRUSR | Mono.Unix.Native.FilePermissions.S_IWUSR | Mono.Unix.Native.FilePermissions.S_IRGRP | Mono.Unix.Native.FilePermissions.S_IROTH | Mono.Unix.Native.FilePermissions.S_IXUSR | Mono.Unix.Native.FilePermissions.S_IXGRP | Mono.Unix.Native.FilePermissions.S_IXOTH;
			SetFileAttributes (binaryPath, (int) perms);
		}

		/// <summary>
		/// The value -1 means leave the file unchanged, and 0 means apply the default mode 0644.
		/// Any other value is used as a mode but always gains owner read. For example, 0200 (write
		/// only) becomes 0600.
		/// </summary>
		public override void SetFileAttributes (string filePath, int attributes)
		{
			// I am inconsistent on whether files/folders that don't exist are freaking out events or just get early-aborted.
			// When in doubt, I'm doing it this way.
			if (!FileExists (filePath) || attributes == -1)
				return;

			Mono.Unix.Native.FilePermissions perms = (Mono.Unix.Native.FilePermissions) attributes;

			if (attributes == 0)
				perms = Mono.Unix.Native.FilePermissions.S_IRUSR | Mono.Unix.Native.FilePermissions.S_IWUSR | Mono.Unix.Native.FilePermissions.S_IRGRP | Mono.Unix.Native.FilePermissions.S_IROTH;
			else if ((perms & Mono.Unix.Native.FilePermissions.S_IRUSR) == 0)
				perms |= Mono.Unix.Native.FilePermissions.S_IRUSR;
			
			// Any chmod failure is raised as an exception that carries the system error text.
			if (Mono.Unix.Native.Syscall.chmod (filePath, perms) == -1)
				throw new System.InvalidOperationException (string.Format ("Failed to set file attributes for '{0}'. {1}", filePath, Mono.Unix.Native.Stdlib.strerror (Mono.Unix.Native.Stdlib.GetLastError ())));
		}
	}
}
