/*
 * Describes the running macOS. The constructor fills the name, version, full version string and
 * flavor from SystemVersion.plist. If that read fails, it falls back to defaults and
 * Environment.OSVersion, and then it decides Is64Bit.
 */
using System;
using System.IO;
using System.Text;
using Mono.Unix.Native;
using Xamarin.MacDev;
using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer
{
	public class MacOperatingSystemInfo : OperatingSystemInfo
	{
		const string DEFAULT_OS_NAME = "Mac OS/X";
		static readonly Version defaultVersion = new Version (0, 0, 0, 0);

		public MacOperatingSystemInfo () : base ()
		{
			if (!ReadVersionFromSystem ()) {
				Name = DEFAULT_OS_NAME;
				Version = defaultVersion.CloneFillWithZeros ();
				FullVersionString = Environment.OSVersion.VersionString;
				Flavor = Environment.OSVersion.Platform.ToString ();
			}
			Is64Bit = Check64Bit ();
		}

		bool Check64Bit ()
		{
			// Starts from the generic check and lets sysctl hw.optional.x86_64, run as root,
			// overrule it when the output parses as an integer: 1 means 64-bit, and any other
			// number does not.
			bool ret = Utilities.Generic64BitOSCheck ();

			string val;
			int i64;
			if (Utilities.RunSysctl ("hw.optional.x86_64", out val) && Int32.TryParse (val, out i64))
				ret = i64 == 1;

			return ret;
		}

		bool ReadVersionFromSystem ()
		{
			char separator = Path.DirectorySeparatorChar;
			string versionPlist = separator + Path.Combine ("System", "Library", "CoreServices", "SystemVersion.plist");
			if (!File.Exists (versionPlist))
				return false;

			try {
				PDictionary plist;
				if (!Utilities.LoadPlist (versionPlist, out plist))
					return false;

				PString productBuildVersion = null;
				plist.TryGetValue<PString> ("ProductBuildVersion", out productBuildVersion);

				PString productName = null;
				plist.TryGetValue<PString> ("ProductName", out productName);

				PString productUserVisibleVersion = null;
				plist.TryGetValue<PString> ("ProductUserVisibleVersion", out productUserVisibleVersion);

				PString productVersion = null;
				plist.TryGetValue<PString> ("ProductVersion", out productVersion);

				if (productName != null && !String.IsNullOrEmpty (productName.Value))
					Name = productName.Value;
				else
					Name = DEFAULT_OS_NAME;

				Version version;
				// Version.TryParse needs at least a major and a minor part, so a value like "11"
				// falls back to the all-zero default.
				if (productUserVisibleVersion != null && Version.TryParse (productUserVisibleVersion.Value, out version))
					Version = version;
				else {
					version = defaultVersion.CloneFillWithZeros ();
					Version = version;
				}

				Version fullVersion;
				// ProductVersion supplies the full version shown in brackets; when it is missing
				// or unparsable, the user-visible version is reused.
				if (productVersion == null || !Version.TryParse (productVersion.Value, out fullVersion))
					fullVersion = version;

				// For example, name "macOS", version 10.1, ProductVersion 10.1.2 and build "A1"
				// give "macOS 10.1 (10.1.2 build version: A1)".
				var sb = new StringBuilder (Name);
				sb.AppendFormat (" {0} ({1}", version, fullVersion);
				if (productBuildVersion != null && !String.IsNullOrEmpty (productBuildVersion.Value))
					sb.AppendFormat (" build version: {0}", productBuildVersion.Value);
				sb.Append (')');

				FullVersionString = sb.ToString ();
				Flavor = version.ToString ();
			} catch {
				return false;
			}

			return true;
		}
	}
}
