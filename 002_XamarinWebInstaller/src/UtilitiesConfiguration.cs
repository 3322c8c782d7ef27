/*
 * Declares what a platform must supply to the installer utilities: where resources, manifests,
 * size lists, logs and temporary files live, which archive handler and OS information to use, and
 * file operations such as validation, executable checks, special-file copying and attribute
 * setting. Subclasses implement every abstract member, while FileExists and InitProduct come with
 * defaults that they may override.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer;

namespace Xamarin.Web.Installer
{
    public abstract class UtilitiesConfiguration
	{
		public abstract string ManifestResourceNamespace { get; }
		public abstract List<Assembly> ResourceAssemblies { get; }
		public abstract string LicenseResourceExtension { get; }
		public abstract string ManifestResourceName { get; }
		public abstract string ManifestDownloadRelativeURL { get; }
        public abstract string SizesResourceName { get; }
        public abstract string SizesDownloadRelativeURL { get; }
        public abstract string LocalBasePath { get; }
		public abstract string LogFilesPath { get; }
        public abstract InstallationArchiveHandler ArchiveHandler { get; }
		public abstract string BaseTempSubdirectory { get; }
		public abstract OperatingSystemInfo OSInformation { get; }
		public abstract string TemporaryDirectory { get; }
        public abstract string FirstRunContentLocation { get; }
		public abstract string ProductName { get; }

		public abstract bool ValidateFile (string path, out bool isValid);
		public abstract void RegisterSoftwareItemHandlers (Dictionary<string, Type> handlers);
		public abstract bool IsFileExecutable (string binaryPath, string name = null, bool silent = false);
        public abstract bool IsSpecialFile(string filePath);
        public abstract void CopySpecialFile(string source, string target);
        public abstract IImageResourceProvider GetImageResourceProvider ();

		/// <summary>
		/// Null or empty paths return false; otherwise this base version defers to File.Exists and
		/// does not use followSymlinks, so any symlink handling has to come from an override.
		/// </summary>
		public virtual bool FileExists(string filePath, bool followSymlinks = true)
		{
			if (String.IsNullOrEmpty (filePath))
				return false;

			return System.IO.File.Exists (filePath);
		}

		public abstract void MakeFileExecutable (string binaryPath);
		public abstract void SetFileAttributes (string filePath, int attributes);

		protected virtual void InitProduct() {}
	}
}
