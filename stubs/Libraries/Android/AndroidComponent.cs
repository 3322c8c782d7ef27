// Replacement of the outside Android SDK installer library (small working stand-in): SDK packages (components), their archives, and the set queries callers run on lists of them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Installer.AndroidSDK
{
	public interface IAndroidComponent
	{
		/// <summary>
		/// The package path, e.g. "platforms;android-27".
		/// </summary>
		string Path { get; }
		string DisplayName { get; }
		/// <summary>
		/// The revision the repository offers.
		/// </summary>
		AndroidRevision Revision { get; }
		/// <summary>
		/// Null when the package is not in the SDK.
		/// </summary>
		AndroidRevision InstalledRevision { get; }
		bool IsInstalled { get; }
		bool IsOutdated { get; }
		/// <summary>
		/// The API level of a platform or system image ("27"), else null.
		/// </summary>
		string ApiLevel { get; }
		Channel Channel { get; }
		IList<Archive> Archives { get; }
		/// <summary>
		/// Kind-specific details: an <see cref="AndroidComponentInfoSystemImage"/> for system images.
		/// </summary>
		object Info { get; }
	}

	public class Archive
	{
		public IAndroidComponent Owner { get; internal set; }
		public Uri Url { get; internal set; }
		/// <summary>
		/// 0 when the repository does not give it.
		/// </summary>
		public ulong Size { get; internal set; }
		/// <summary>
		/// Set by the caller once the archive is downloaded; Install then uses that file.
		/// </summary>
		public string DownloadedFilePath { get; set; }
	}

	public sealed class AndroidSystemImageTag
	{
		public string ID { get; internal set; }
	}

	public sealed class AndroidComponentInfoSystemImage
	{
		public string ApiLevel { get; internal set; }
		public AndroidSystemImageAbi Abi { get; internal set; }
		public AndroidSystemImageTag Tag { get; internal set; }
	}

	enum ComponentKind { Tools, PlatformTools, BuildTools, Emulator, NDK, Platform, SystemImage, Addon, Other }

	sealed class AndroidComponent : IAndroidComponent
	{
		public string Path { get; set; }
		public string DisplayName { get; set; }
		public AndroidRevision Revision { get; set; }
		public AndroidRevision InstalledRevision { get; set; }
		public bool IsInstalled => InstalledRevision != null;
		public bool IsOutdated => IsInstalled && InstalledRevision.CompareTo (Revision) < 0;
		public string ApiLevel { get; set; }
		public Channel Channel { get; set; }
		public IList<Archive> Archives { get; } = new List<Archive> ();
		public object Info { get; set; }
		public ComponentKind Kind { get; set; }

		/// <summary>
		/// Sorts a package by its path: "system-images;android-27;google_apis;x86" is a system image of API
		/// 27, tag google_apis, ABI x86.
		/// </summary>
		public AndroidComponent (string path)
		{
			Path = path;
			string [] parts = path.Split (';');
			string Level (int i) => parts.Length > i ? parts [i].Replace ("android-", "") : null;
			switch (parts [0]) {
			case "tools": Kind = ComponentKind.Tools; break;
			case "platform-tools": Kind = ComponentKind.PlatformTools; break;
			case "build-tools": Kind = ComponentKind.BuildTools; break;
			case "emulator": Kind = ComponentKind.Emulator; break;
			case "ndk": case "ndk-bundle": Kind = ComponentKind.NDK; break;
			case "add-ons": Kind = ComponentKind.Addon; break;
			case "platforms":
				Kind = ComponentKind.Platform;
				ApiLevel = Level (1);
				break;
			case "system-images":
				Kind = ComponentKind.SystemImage;
				ApiLevel = Level (1);
				Info = new AndroidComponentInfoSystemImage {
					ApiLevel = ApiLevel,
					Tag = new AndroidSystemImageTag { ID = parts.Length > 2 ? parts [2] : "default" },
					Abi = ParseAbi (parts.Length > 3 ? parts [3] : null),
				};
				break;
			default: Kind = ComponentKind.Other; break;
			}
		}

		static AndroidSystemImageAbi ParseAbi (string name)
		{
			switch (name) {
			case "x86": return AndroidSystemImageAbi.X86;
			case "x86_64": return AndroidSystemImageAbi.X86_64;
			case "armeabi-v7a": return AndroidSystemImageAbi.ARM;
			case "arm64-v8a": return AndroidSystemImageAbi.ARM64;
			case "armeabi": return AndroidSystemImageAbi.ArmeAbi;
			default: return AndroidSystemImageAbi.Unknown;
			}
		}
	}

	public static class AndroidComponentExtensions
	{
		static IList<IAndroidComponent> OfKind (IEnumerable<IAndroidComponent> list, ComponentKind kind, Func<IAndroidComponent, bool> filter = null)
		{
			return (list ?? Enumerable.Empty<IAndroidComponent> ())
				.Where (c => (c as AndroidComponent)?.Kind == kind && (filter == null || filter (c))).ToList ();
		}

		public static IList<IAndroidComponent> AllTools (this IEnumerable<IAndroidComponent> list) => OfKind (list, ComponentKind.Tools);
		public static IList<IAndroidComponent> AllPlatformTools (this IEnumerable<IAndroidComponent> list) => OfKind (list, ComponentKind.PlatformTools);
		public static IList<IAndroidComponent> AllBuildTools (this IEnumerable<IAndroidComponent> list) => OfKind (list, ComponentKind.BuildTools);
		public static IList<IAndroidComponent> AllEmulators (this IEnumerable<IAndroidComponent> list) => OfKind (list, ComponentKind.Emulator);
		public static IList<IAndroidComponent> AllNDK (this IEnumerable<IAndroidComponent> list) => OfKind (list, ComponentKind.NDK);
		public static IList<IAndroidComponent> AllAddons (this IEnumerable<IAndroidComponent> list) => OfKind (list, ComponentKind.Addon);

		public static IList<IAndroidComponent> AllPlatforms (this IEnumerable<IAndroidComponent> list, Func<IAndroidComponent, bool> filter = null)
		{
			return OfKind (list, ComponentKind.Platform, filter);
		}

		/// <summary>
		/// System images of the ABI (any, for Unknown) that pass the filter.
		/// </summary>
		public static IList<IAndroidComponent> AllSystemImages (this IEnumerable<IAndroidComponent> list, AndroidSystemImageAbi abi, Func<IAndroidComponent, bool> filter = null)
		{
			return OfKind (list, ComponentKind.SystemImage, c => (abi == AndroidSystemImageAbi.Unknown || (c.Info as AndroidComponentInfoSystemImage)?.Abi == abi) && (filter == null || filter (c)));
		}

		public static bool AnyOutdated (this IEnumerable<IAndroidComponent> list) => list != null && list.Any (c => c != null && c.IsOutdated);
		public static bool AnyNotInstalled (this IEnumerable<IAndroidComponent> list) => list != null && list.Any (c => c != null && !c.IsInstalled);

		public static IList<IAndroidComponent> AllOutdatedOrMissing (this IEnumerable<IAndroidComponent> list)
		{
			return (list ?? Enumerable.Empty<IAndroidComponent> ()).Where (c => c != null && (c.IsOutdated || !c.IsInstalled)).ToList ();
		}
	}
}
