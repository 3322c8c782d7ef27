// Replacement of the outside Android tools library (small working stand-in): the IDE's Android settings (preferred SDK, NDK and Java paths in ~/Library/Preferences/Xamarin/monodroid-config.xml), the NDK folders on this machine, and the helpers for SDK files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

using Kajabity.Tools.Java;

using Xamarin.Installer.Common;

namespace Xamarin.AndroidTools
{
	/// <summary>
	/// The settings file holds &lt;monodroid&gt;&lt;android-sdk path="…"/&gt;&lt;android-ndk path="…"/&gt;&lt;java-sdk path="…"/&gt;&lt;/monodroid&gt;.
	/// </summary>
	public static class AndroidSdk
	{
		static readonly object sync = new object ();

		static string ConfigPath => Path.Combine (Helpers.HomeDirectory, "Library", "Preferences", "Xamarin", "monodroid-config.xml");

		public static void SetPreferredAndroidSdkPath (string path) => SetSetting ("android-sdk", path);
		public static void SetPreferredAndroidNdkPath (string path) => SetSetting ("android-ndk", path);
		public static void SetPreferredJavaSdkPath (string path) => SetSetting ("java-sdk", path);

		internal static string PreferredAndroidSdkPath => GetSetting ("android-sdk");
		internal static string PreferredAndroidNdkPath => GetSetting ("android-ndk");

		/// <summary>
		/// Existing NDK folders: the preferred one, $ANDROID_NDK_HOME, and ndk-bundle and ndk/* of the
		/// preferred SDK, of $ANDROID_HOME, of $ANDROID_SDK_ROOT and of ~/Library/Android/sdk.
		/// </summary>
		public static IEnumerable<string> AllAndroidNdkPaths {
			get {
				var paths = new List<string> { PreferredAndroidNdkPath, Environment.GetEnvironmentVariable ("ANDROID_NDK_HOME") };
				var sdks = new [] {
					PreferredAndroidSdkPath,
					Environment.GetEnvironmentVariable ("ANDROID_HOME"),
					Environment.GetEnvironmentVariable ("ANDROID_SDK_ROOT"),
					Path.Combine (Helpers.HomeDirectory, "Library", "Android", "sdk"),
				};
				foreach (string sdk in sdks.Where (s => !String.IsNullOrWhiteSpace (s) && Directory.Exists (s))) {
					paths.Add (Path.Combine (sdk, "ndk-bundle"));
					string versioned = Path.Combine (sdk, "ndk");
					if (Directory.Exists (versioned))
						paths.AddRange (Directory.GetDirectories (versioned).OrderBy (d => d, StringComparer.Ordinal));
				}
				return paths.Where (p => !String.IsNullOrWhiteSpace (p) && Directory.Exists (p))
					.Select (p => Path.TrimEndingDirectorySeparator (Path.GetFullPath (p)))
					.Distinct (StringComparer.Ordinal).ToList ();
			}
		}

		static string GetSetting (string element)
		{
			lock (sync) {
				XmlDocument doc = Load ();
				string value = (doc?.DocumentElement?.SelectSingleNode (element) as XmlElement)?.GetAttribute ("path");
				return String.IsNullOrEmpty (value) ? null : value;
			}
		}

		static void SetSetting (string element, string path)
		{
			lock (sync) {
				XmlDocument doc = Load ();
				if (doc?.DocumentElement == null) {
					doc = new XmlDocument ();
					doc.AppendChild (doc.CreateXmlDeclaration ("1.0", "utf-8", null));
					doc.AppendChild (doc.CreateElement ("monodroid"));
				}
				var e = doc.DocumentElement.SelectSingleNode (element) as XmlElement;
				if (e == null)
					e = (XmlElement) doc.DocumentElement.AppendChild (doc.CreateElement (element));
				e.SetAttribute ("path", path ?? String.Empty);
				Directory.CreateDirectory (Path.GetDirectoryName (ConfigPath));
				using (XmlWriter writer = XmlWriter.Create (ConfigPath, new XmlWriterSettings { Indent = true, IndentChars = "\t", Encoding = new UTF8Encoding (false) }))
					doc.Save (writer);
				Logger.Info ("Preferred {0} path set to '{1}' in {2}", element, path, ConfigPath);
			}
		}

		static XmlDocument Load ()
		{
			if (!File.Exists (ConfigPath))
				return null;
			try {
				var doc = new XmlDocument ();
				doc.Load (ConfigPath);
				return doc;
			} catch (Exception ex) when (ex is XmlException || ex is IOException || ex is UnauthorizedAccessException) {
				Logger.Warn ("Cannot read {0}: {1}", ConfigPath, ex.Message);
				return null;
			}
		}
	}
}

namespace Xamarin.Installer.AndroidSDK.Common
{
	public static class AndroidUtilities
	{
		static readonly Regex placeholder = new Regex (@"\{(\w+)\}");

		/// <summary>
		/// Replaces each {Name} that names an <see cref="Environment.SpecialFolder"/> (ignoring case; also
		/// {HOME}) with that folder, and a leading "~" with the home folder. Unknown names stay as they are.
		/// </summary>
		public static string ParseDirectoryWithSpecialFolderPlaceholders (string path)
		{
			if (String.IsNullOrEmpty (path))
				return path;
			string home = Helpers.HomeDirectory;
			if (path == "~" || path.StartsWith ("~/", StringComparison.Ordinal))
				path = home + path.Substring (1);
			return placeholder.Replace (path, m => {
				string name = m.Groups [1].Value;
				if (String.Equals (name, "HOME", StringComparison.OrdinalIgnoreCase))
					return home;
				if (Enum.TryParse (name, true, out Environment.SpecialFolder folder) && !Int32.TryParse (name, out int _)) {
					string value = folder == Environment.SpecialFolder.UserProfile || folder == Environment.SpecialFolder.Personal ? home : Environment.GetFolderPath (folder);
					if (!String.IsNullOrEmpty (value))
						return value;
				}
				return m.Value;
			});
		}

		/// <summary>
		/// The properties in the file; empty when it is missing or cannot be read.
		/// </summary>
		public static JavaProperties ReadAndroidProperties (string path)
		{
			var props = new JavaProperties ();
			if (String.IsNullOrEmpty (path) || !File.Exists (path))
				return props;
			try {
				using (var stream = File.OpenRead (path))
					props.Load (stream);
			} catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
				Logger.Warn ("Cannot read {0}: {1}", path, ex.Message);
			}
			return props;
		}
	}
}
