// Replacement of the outside Android SDK installer library (small working stand-in): the value types its callers use (ABIs, cameras, channels, revisions, NDK info, helper interface).
using System;
using System.Text.RegularExpressions;

namespace Xamarin.Installer.AndroidSDK
{
	public enum AndroidSystemImageAbi
	{
		X86,
		X86_64,
		ARM,
		ARM64,
		ArmeAbi,
		/// <summary>
		/// As a filter: any ABI.
		/// </summary>
		Unknown,
	}

	/// <summary>
	/// Lower-case names, since they are written as they are into emulator ini files.
	/// </summary>
	public enum AVDCameraType
	{
		none,
		emulated,
		webcam0,
	}

	public enum AndroidManifestType
	{
		Xamarin,
	}

	/// <summary>
	/// A repository channel; two channels are the same when their ids are.
	/// </summary>
	public sealed class Channel : IEquatable<Channel>
	{
		public string Id { get; }
		public string Name { get; }

		public Channel (string id, string name)
		{
			Id = id;
			Name = name;
		}

		public bool Equals (Channel other) => other != null && String.Equals (Id, other.Id, StringComparison.Ordinal);
		public override bool Equals (object obj) => Equals (obj as Channel);
		public override int GetHashCode () => Id?.GetHashCode () ?? 0;
	}

	public class AndroidNdkInfo
	{
		public string Version { get; set; }
		public string Url { get; set; }
		public string Url32Bit { get; set; }
		public string Url64Bit { get; set; }
		public string TargetDir { get; set; }
		public string VersionTag { get; set; }
	}

	/// <summary>
	/// A package revision such as "30.0.5", "30.0.0 rc2" or, when NDK release names are allowed, "r21d"
	/// (read as 21.3). Ordering uses every part, a preview coming before its release; equality uses only
	/// major and minor once <see cref="ConsiderOnlyMajorMinor"/> is set on either side.
	/// </summary>
	public sealed class AndroidRevision : IComparable<AndroidRevision>, IEquatable<AndroidRevision>
	{
		static readonly Regex ndkName = new Regex (@"^r?(\d+)([a-z])?$", RegexOptions.IgnoreCase);
		static readonly Regex numeric = new Regex (@"^(\d+)(?:\.(\d+))?(?:\.(\d+))?(?:\.\d+)*(?:\s*-?\s*rc\s*(\d+))?$", RegexOptions.IgnoreCase);

		readonly string text;
		public int Major { get; }
		public int Minor { get; }
		public int Micro { get; }
		/// <summary>
		/// 0 for a release.
		/// </summary>
		public int Preview { get; }
		public bool IsValid { get; }
		public bool ConsiderOnlyMajorMinor { get; set; }

		public AndroidRevision (string revision, bool allowNdkReleaseName)
		{
			text = revision?.Trim () ?? String.Empty;
			Match m = allowNdkReleaseName ? ndkName.Match (text) : Match.Empty;
			if (m.Success) {
				Major = Int32.Parse (m.Groups [1].Value);
				Minor = m.Groups [2].Success ? Char.ToLowerInvariant (m.Groups [2].Value [0]) - 'a' : 0;
				IsValid = true;
				return;
			}
			m = numeric.Match (text);
			if (!m.Success)
				return;
			Major = Int32.Parse (m.Groups [1].Value);
			Minor = Part (m, 2);
			Micro = Part (m, 3);
			Preview = Part (m, 4);
			IsValid = true;
		}

		static int Part (Match m, int group) => m.Groups [group].Success ? Int32.Parse (m.Groups [group].Value) : 0;

		internal Version ToVersion () => new Version (Major, Minor, Micro);

		public int CompareTo (AndroidRevision other)
		{
			if (other == null)
				return 1;
			int c = Major != other.Major ? Major.CompareTo (other.Major) : Minor != other.Minor ? Minor.CompareTo (other.Minor) : Micro.CompareTo (other.Micro);
			if (c != 0 || Preview == other.Preview)
				return c;
			return Preview == 0 ? 1 : other.Preview == 0 ? -1 : Preview.CompareTo (other.Preview);
		}

		public bool Equals (AndroidRevision other)
		{
			if (other == null)
				return false;
			if (ConsiderOnlyMajorMinor || other.ConsiderOnlyMajorMinor)
				return Major == other.Major && Minor == other.Minor;
			return CompareTo (other) == 0;
		}

		public override bool Equals (object obj) => Equals (obj as AndroidRevision);
		public override int GetHashCode () => Major * 397 ^ Minor;
		public override string ToString () => text;

		public static bool operator == (AndroidRevision a, AndroidRevision b) => a is null ? b is null : a.Equals (b);
		public static bool operator != (AndroidRevision a, AndroidRevision b) => !(a == b);
	}
}

namespace Xamarin.Installer.AndroidSDK.Common
{
	/// <summary>
	/// What the SDK installer asks of its host: the user's home, network state, text downloads and sizes.
	/// </summary>
	public interface IHelpers
	{
		string HomeDirectory { get; }
		bool IsNetworkAvailable { get; }
		bool DownloadToString (Uri url, out string output);
		ulong GetUrlContentLength (Uri url);
		ulong GetAndroidComponentOnDiskSize (Uri url);
	}
}
