// Replacement of the outside Xcode finder library (small working stand-in): finds Xcode bundles under /Applications by reading their Contents/version.plist or Info.plist.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.MacDev;

namespace Advocate.Xcode
{
	public class XcodeFinder
	{
		const string XcodeBundleId = "com.apple.dt.Xcode";
		const string ApplicationsDirectory = "/Applications";

		public sealed class XcodeInstance
		{
			public string Path { get; internal set; }
			/// <summary>
			/// Null when <see cref="OriginalVersion"/> does not parse as a version.
			/// </summary>
			public Version Version { get; internal set; }
			public string OriginalVersion { get; internal set; }
		}

		readonly CancellationToken token;

		public XcodeFinder (CancellationToken token)
		{
			this.token = token;
		}

		/// <summary>
		/// Lists every bundle directly in /Applications whose Info.plist has the Xcode
		/// bundle identifier; the version comes from CFBundleShortVersionString of version.plist, else of
		/// Info.plist.
		/// </summary>
		public Task<IList<XcodeInstance>> Run ()
		{
			return Task.Run<IList<XcodeInstance>> (() => {
				var ret = new List<XcodeInstance> ();
				if (!Directory.Exists (ApplicationsDirectory))
					return ret;

				foreach (string app in Directory.EnumerateDirectories (ApplicationsDirectory, "*.app")) {
					token.ThrowIfCancellationRequested ();
					PDictionary info = Load (Path.Combine (app, "Contents", "Info.plist"));
					if (info == null || !info.TryGetValue ("CFBundleIdentifier", out PString id) || id.Value != XcodeBundleId)
						continue;

					PString version = null;
					Load (Path.Combine (app, "Contents", "version.plist"))?.TryGetValue ("CFBundleShortVersionString", out version);
					if (version == null)
						info.TryGetValue ("CFBundleShortVersionString", out version);

					Version.TryParse (version?.Value, out Version parsed);
					ret.Add (new XcodeInstance { Path = app, OriginalVersion = version?.Value, Version = parsed });
				}
				return ret;
			}, token);
		}

		static PDictionary Load (string path)
		{
			try {
				return File.Exists (path) ? PDictionary.FromFile (path) : null;
			} catch (Exception) {
				return null;
			}
		}
	}
}
