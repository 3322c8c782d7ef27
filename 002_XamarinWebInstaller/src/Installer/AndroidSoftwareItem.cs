/*
 * Decides whether an Android SDK on this Mac needs new or updated components and emulator
 * definitions, then downloads and installs them and creates the emulators. NeedsUpdate builds the
 * SDK installer lazily, computes a filtered component set for every discovered SDK instance, and
 * picks one instance. It also flags user interaction when several instances exist or any work is
 * needed. The dialog state comes back through UserInteractionComplete, which recomputes the sets.
 * The download, size and Install calls then read the selected instance's set. Install writes
 * emulator folders and ini files under the user's .android directory. The selected SDK, the
 * installer and the emulator flag are shared fields, so NeedsUpdate has to run before the
 * download, size and install calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

using Polly;

using MonoDevelop.MacInterop;

using Kajabity.Tools.Java;

using Xamarin.Installer.AndroidSDK;
using Xamarin.Installer.AndroidSDK.Common;
using Xamarin.Installer.Common;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Reporting;

namespace Xamarin.Web.Installer.Installer {
	/// <summary>
	/// Software item for the Android SDK. Its overrides read the fields that NeedsUpdate fills, so
	/// calling them before NeedsUpdate either returns early or throws.
	/// </summary>
	public class AndroidSoftwareItem : BaseSoftwareItem
	{
		/// <summary>
		/// Only components from this single channel can enter an installation set, because
		/// GetFilteredInstallationSet passes this set to the SDK installer.
		/// </summary>
		static readonly HashSet<Channel> allowedChannels = new HashSet<Channel> () {
			new Channel ("channel-0", "Stable"),
		};

		/// <summary>
		/// Holds the state of the dialog that lets the user pick among discovered SDK locations.
		/// The UI sets Proceed, UseDefaultSdkLocation and the Selected flags of the listed
		/// instances, and UserInteractionComplete reads them back to choose the SDK.
		/// </summary>
		public sealed class AndroidSelectSdkInteraction : IUserInteractionState
		{
			public event EventHandler BusyStart;
			public event EventHandler BusyStop;

			public AndroidSDKInstaller Installer {
				get;
				private set;
			}

			public string MainSDKVersion { get; set; }
			public bool Proceed { get; set; }
			public bool AbortInstallation { get; set; }
			public int InteractionId { get; internal set; }
			public ISoftwareItem Owner { get; private set; }
			public bool UseDefaultSdkLocation { get; set; }
			public bool UpdateAVDs { get; set; }
			public IList<AndroidSdkInstance> AvailableSdks { get; internal set; }
			// The components the item installs, as computed for the first discovered SDK.
			public IList<IAndroidComponent> InstallationSet => Installer.DiscoveredSdkInstances?.FirstOrDefault (i => i != null)?.ComponentsForInstallation;

			internal AndroidSelectSdkInteraction (ISoftwareItem owner, AndroidSDKInstaller installer)
			{
				if (owner == null)
					throw new ArgumentNullException ("owner");
				if (installer == null)
					throw new ArgumentNullException ("installer");

				Owner = owner;
				Installer = installer;
			}

			/// <summary>
			/// The dialog counts as complete in three cases: the default location was chosen, there
			/// is nothing to choose from, or at least one listed SDK is marked Selected. Null
			/// entries never count as a selection.
			/// </summary>
			public bool IsCompleted ()
			{
				IList<AndroidSdkInstance> list = AvailableSdks;
				if (UseDefaultSdkLocation || list == null || list.Count == 0) {
					return true;
				}

				return list.Any (sdk => sdk != null && sdk.Selected);
			}

			public bool IsVisible ()
			{
				return true;
			}

			/// <summary>
			/// BusyStart is raised only when a handler is attached. EndBusy does the same for
			/// BusyStop.
			/// </summary>
			public void BeginBusy ()
			{
				if (BusyStart != null)
					BusyStart (this, EventArgs.Empty);
			}

			public void EndBusy ()
			{
				if (BusyStop != null)
					BusyStop (this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// These fallback values are used when the product manifest leaves a setting empty.
		/// Platforms is a comma-separated list of API levels, and the emulator values are written
		/// verbatim into emulator ini files.
		/// </summary>
		const string DEFAULT_PLATFORMS          = "27";
		const string DEFAULT_SAMPLES            = "";
		const string DEFAULT_AVD_PLATFORM       = "27";
		const string DEFAULT_AVD_RAM_SIZE       = "512";
		const string DEFAULT_AVD_SKIN           = "QVGA";
		const string DEFAULT_AVD_NAME           = "Android";
		const string DEFAULT_AVD_LCDDENSITY     = "480";
		const string DEFAULT_AVD_HEAPSIZE       = "64";
		const string COMPONENT_MAIN_SDK_NAME    = ".:|MainSdkComponent|:.";

		/// <summary>
		/// MinOSXVersionString formats only the major and minor parts of this value, followed by
		/// the code name in parentheses.
		/// </summary>
		public static Version MinOSXVersion = new Version (10, 13);
		static string MinOSXVersionCode = "High Sierra";

		public static string MinOSXVersionString {
			get { return MinOSXVersion.ToString (2) + " (" + MinOSXVersionCode + ")"; }
		}

		/// <summary>
		/// Maps short tool keys to paths inside an SDK. The static constructor fills it once, and
		/// CreateAvd reads the mksdcard entry under the SDK's tools folder.
		/// </summary>
		static readonly Dictionary <string, string> sdkComponents = new Dictionary <string, string> (StringComparer.Ordinal);

		/// <summary>
		/// Read lazily from the manifest by InitInstaller and kept afterwards, so later manifest
		/// changes are not picked up.
		/// </summary>
		string platforms;
		string samples;
		/// <summary>
		/// Set in Init. NeedsUpdate gives it to emulators that list no ABI, and
		/// CreateSystemImageSet falls back to it when no ABI qualifies.
		/// </summary>
		AndroidSystemImageAbi defaultABI;
		/// <summary>
		/// Chosen by NeedsUpdate and possibly replaced by UserInteractionComplete. Every download,
		/// size and install step works only on this instance.
		/// </summary>
		AndroidSdkInstance selectedSdk;
		/// <summary>
		/// Created once by InitInstaller. Its DiscoveredSdkInstances carry the
		/// ComponentsForInstallation sets that this class computes.
		/// </summary>
		AndroidSDKInstaller installer;

		/// <summary>
		/// Init replaces this with the manifest's TargetDir when that resolves to a non-empty path.
		/// </summary>
		string  privateSdkTargetPath          = defaultPrivateSdkTargetPath;
		/// <summary>
		/// Computed once in NeedsUpdate. It is true when the folder of any manifest emulator lacks
		/// config.ini or userdata.img. It forces NeedsInstall to true even when all SDK components
		/// are current, and it gates CreateAvds in Install.
		/// </summary>
		bool    avdImagesNeedUpdate;

		/// <summary>
		/// Rebuilt on each GetDownloadsWorkItem call and keyed by component display name, so a
		/// later archive of the same component replaces an earlier one.
		/// </summary>
		Dictionary<string, DownloadItemUrl> componentToUrl;
		/// <summary>
		/// Maps a download URL to the local file path. Install fills it from the finished download
		/// work item.
		/// </summary>
		Dictionary<string, string> downloadedPaths;
		/// <summary>
		/// UTF-8 without a byte order mark, so the first key of each ini file is read without a
		/// leading marker.
		/// </summary>
		UTF8Encoding noBOMEncoding = new UTF8Encoding (false);

		const   bool FILE_SYSTEM_IS_CASE_SENSITIVE = true;
		static readonly string libraryDir = Path.Combine (Utilities.HomeDirectory, "Library");
		/// <summary>
		/// Resolves to Library/Developer/Xamarin/android-sdk-macosx inside the user's home folder.
		/// </summary>
		static readonly string defaultPrivateSdkTargetPath = Path.Combine (libraryDir, "Developer", "Xamarin", "android-sdk-macosx");

		protected override string IconBaseName {
			get { return "icon-row-android"; }
		}

		public override bool HasAdditionalInfo {
			// Extra details can be shown only once an SDK is chosen and something needs
			// installing. GetAdditionalInfo may still return false if nothing is outdated.
			get { return NeedsInstall && selectedSdk != null; }
		}

		public override string VersionShort {
			// Uses GetMyVersion, so a manifest version of "r27" is shown as version 27 padded with
			// zero parts.
			get { return GetMyVersion().ToString (); }
		}

		public override List<string> AllDownloadURLs {
			get { return GetAllDownloadURLs (); }
		}

		public override string ShortServerName {
			get {
				return "Google";
			}
		}

		public bool HasAndroidSDKSelected {
			get { return selectedSdk != null; }
		}

		/// <summary>
		/// Fills sdkComponents before any instance can run CreateAvd.
		/// </summary>
		static AndroidSoftwareItem ()
		{
			InitSdkComponents ();
		}

		/// <summary>
		/// The manifest's DefaultABI is matched to the enum ignoring case. For example, "x86_64"
		/// gives X86_64. An empty value gives X86, and an unknown name throws and stops
		/// initialization.
		/// </summary>
		public override void Init (UpdateInfo info)
		{
			base.Init (info);

			string value = Info.DefaultABI as string;
			if (String.IsNullOrEmpty (value)) {
				defaultABI = AndroidSystemImageAbi.X86;
			} else {
				if (!Enum.TryParse (value, true, out defaultABI))
					throw new InvalidOperationException (String.Format ("Unknown default Android Emulator ABI value '{0}'", value));
			}

			string targetDir = Info.TargetDir as string;
			// Special-folder placeholders in TargetDir are expanded and the result is trimmed. A
			// blank result keeps the default private SDK path.
			string cleanedTarget = AndroidUtilities.ParseDirectoryWithSpecialFolderPlaceholders(targetDir).SafeTrim();
			if (!string.IsNullOrEmpty(cleanedTarget)) {
				privateSdkTargetPath = cleanedTarget;
			}
		}

		/// <summary>
		/// Picks the system images to install for one API level. It returns null when no manifest
		/// emulator is based on that level. With DownloadAllABIs set, the qualifying ABIs are the
		/// options' list. Otherwise they are the union of the ABIs of those emulators, and each
		/// must appear in a non-empty options list or the method throws. Tags are handled the same
		/// way, with case-insensitive comparisons. An empty ABI set falls back to defaultABI, and
		/// an empty tag set falls back to "default".
		/// </summary>
		IEnumerable<IAndroidComponent> CreateSystemImageSet (string platform, List<AvdInfo> avds, AndroidSystemImageOptions asio, IList<IAndroidComponent> components)
		{
			if (asio == null)
				throw new ArgumentNullException ("asio");

			HashSet <AndroidSystemImageAbi> qualifiedABIs = null;
			HashSet <string> qualifiedTags = null;

			// Only emulators built on this API level drive the choice below. A level with none of
			// them gets no system images at all.
			List<AvdInfo> avdList = avds.Where (avd => String.Compare (avd.BasePlatform, platform, StringComparison.OrdinalIgnoreCase) == 0).ToList ();
			if (avdList == null || avdList.Count == 0) {
				Log.Warning ("No Android Emulator defined for platform '{0}'", platform);
				return null;
			}

			// With DownloadAllABIs set, every ABI in the options qualifies, whatever the emulators
			// ask for. A null options list leaves the set empty, and the fallback below then
			// applies.
			if (asio.DownloadAllABIs || avds == null || avds.Count == 0) {
				if (asio.ABIs != null)
					qualifiedABIs = new HashSet <AndroidSystemImageAbi> (asio.ABIs);
			} else {
				var avdABIs = new HashSet <AndroidSystemImageAbi> ();
				foreach (AvdInfo info in avdList) {
					if (info == null || info.ABIs == null || info.ABIs.Count == 0)
						continue;

					foreach (AndroidSystemImageAbi abi in info.ABIs.Where (abi => !avdABIs.Contains (abi)))
						avdABIs.Add (abi);
				}

				// Example: if the options list only X86 and an emulator asks for X86_64, this
				// throws. An emulator asking for X86 gives the set {X86}.
				if (asio.ABIs != null && asio.ABIs.Count > 0) {
					if (avdABIs.Any (abi => !asio.ABIs.Contains (abi)))
						throw new InvalidOperationException (
							"One of the Android Emulator definitions uses an ABI not in set listed in the 'SystemImageABIs' element. " +
							"You can create an emulator manually using the emulator manager."
						);
				}

				qualifiedABIs = avdABIs;
			}

			if (qualifiedABIs == null)
				qualifiedABIs = new HashSet <AndroidSystemImageAbi> ();
			if (qualifiedABIs.Count == 0)
				qualifiedABIs.Add (defaultABI);

			if (asio.DownloadAllTags || avds == null || avds.Count == 0) {
				if (asio.Tags != null)
					qualifiedTags = new HashSet <string> (asio.Tags, StringComparer.OrdinalIgnoreCase);
			} else {
				var avdTags = new HashSet <string> (StringComparer.OrdinalIgnoreCase);
				foreach (AvdInfo info in avdList) {
					if (info == null || info.Tags == null || info.Tags.Count == 0)
						continue;

					// Tags already collected are compared ignoring case, so "Google_APIs" and
					// "google_apis" from two emulators add only one entry.
					foreach (string tag in info.Tags.Where (tag => avdTags.Contains (tag, StringComparer.OrdinalIgnoreCase) == false))
						avdTags.Add (tag);
				}

				if (asio.Tags != null && asio.Tags.Count > 0) {
					if (avdTags.Any (tag => asio.Tags.Contains (tag, StringComparer.OrdinalIgnoreCase) == false))
						throw new InvalidOperationException (
							"One of the Android Emulator definitions uses a system image kind not in set listed in 'SystemImageKinds' element. " +
							"You can create an emulator manually using the emulator manager."
						);
				}

				qualifiedTags = avdTags;
			}

			if (qualifiedTags == null)
				qualifiedTags = new HashSet <string> ();
			if (qualifiedTags.Count == 0)
				qualifiedTags.Add ("default");

			// A system image qualifies only when its API level equals the platform exactly, its
			// ABI is in the qualified set and its tag ID is in the qualified set. The tags from the
			// manifest are compared ignoring case, as their validation above does.
			return components.AllSystemImages (AndroidSystemImageAbi.Unknown, si => {
				var info = si?.Info as AndroidComponentInfoSystemImage;
				if (info == null)
					return false;

				if (String.Compare (info.ApiLevel, platform, StringComparison.Ordinal) != 0)
					return false;

				if (!qualifiedABIs.Contains (info.Abi))
					return false;

				if (!qualifiedTags.Contains (info.Tag.ID))
					return false;

				return true;
			});
		}

		/// <summary>
		/// Used when the manifest gives no system image options: only X86 images with the
		/// google_apis tag, restricted to what the emulators ask for. The values are logged so the
		/// choice shows in the installer log.
		/// </summary>
		AndroidSystemImageOptions GetDefaultSystemImageOptions ()
		{
			var opts = new AndroidSystemImageOptions () {
				DownloadAllABIs = false,
				DownloadAllTags = false,
				ABIs = new List <AndroidSystemImageAbi> () {
					AndroidSystemImageAbi.X86,
				},
				Tags = new List <string> () {
					"google_apis",
				},
			};

			Log.Info ("Using default system image options:");
			Log.Info ("Download all ABIs: {0}; Download all tags: {1}", opts.DownloadAllABIs, opts.DownloadAllTags);
			Log.Info ("ABIs: {0}", String.Join (", ", opts.ABIs.Select (abi => abi.ToString ()).ToList ()));
			Log.Info ("Tags: {0}", String.Join (", ", opts.Tags));

			return opts;
		}

		/// <summary>
		/// Runs its body once, because later calls return as soon as installer is set. It fills
		/// samples and platforms from the manifest or the defaults. It passes a manifest URI only
		/// when the test-manifest flag is on, using a fixed link if no test URL is configured, and
		/// null otherwise. It then discovers SDKs and computes their component sets.
		/// </summary>
		void InitInstaller ()
		{
			if (installer != null)
				return;

			if (samples == null) {
				samples = Info.Samples as string;
				if (string.IsNullOrEmpty (samples)) {
					Log.Info ("Using default samples: {0}", DEFAULT_SAMPLES);
					samples = DEFAULT_SAMPLES;
				}
			}

			if (platforms == null) {
				platforms = Info.Platforms as string;
				if (string.IsNullOrEmpty (platforms)) {
					Log.Info ("Using default platforms: {0}", DEFAULT_PLATFORMS);
					platforms = DEFAULT_PLATFORMS;
				}
			}

			string androidManifestUrl = null;
			if (Utilities.UseTestXamarinAndroidSDKManifest) {
				androidManifestUrl = String.IsNullOrEmpty (Utilities.TestXamarinAndroidSDKManifestURL) ?
					Constants.FWLink.XamarinAndroidManifest :
					Utilities.TestXamarinAndroidSDKManifestURL;
			}

			installer = new AndroidSDKInstaller (
				new SDKInstallerHelpers (this) {
					IsCaseSensitiveFileSystem = FILE_SYSTEM_IS_CASE_SENSITIVE,
				},
				Xamarin.Installer.AndroidSDK.AndroidManifestType.Xamarin,
				String.IsNullOrEmpty (androidManifestUrl) ? null : new Uri (androidManifestUrl)
			);
			// Discovery must come before InitInstallationComponents, which iterates
			// DiscoveredSdkInstances.
			installer.Discover ();

			InitInstallationComponents ();
		}

		/// <summary>
		/// Rebuilds ComponentsForInstallation for every discovered SDK instance. Each set holds the
		/// newest Tools, Platform Tools, Build Tools and Emulator, plus an NDK when none on disk
		/// matches. It also holds the platforms named in platforms and the system images for each
		/// of them. UserInteractionComplete calls this again after the user's choice.
		/// </summary>
		public void InitInstallationComponents ()
		{
			AndroidSystemImageOptions imageOpts = Info.SystemImageOptions ?? GetDefaultSystemImageOptions ();
			AndroidNdkInfo ndkInfo = Info.NDK;
			// A manifest NDK entry gives a requested revision. Without one, ndkVersion stays null
			// and the newest available NDK component is used per instance below.
			var ndkVersion = ndkInfo == null ? null : new AndroidRevision (ndkInfo.Version, true);
			List<NdkInstance> ndks = FindAllNDKs ();

			NdkInstance ndk;
			// An NDK already on disk that matches the requested version becomes the preferred NDK
			// path, and no NDK component is added for download.
			if (ndkVersion != null) {
				ndk = FindMatchingNDK (ndkVersion, ndks);
				if (ndk != null) {
					AndroidTools.AndroidSdk.SetPreferredAndroidNdkPath (ndk.Path);
				}
			} else {
				ndk = null;
			}

			// Splits the platforms string on commas and drops empty pieces into a case-insensitive
			// set. For example, "27,28" gives {"27", "28"}.
			var wantedPlatforms = new HashSet <string> (
				platforms.Split (new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
				StringComparer.OrdinalIgnoreCase
			);
			// All discovered instances get a set, not just the selected one, so switching the
			// selection in the dialog needs no further discovery.
			foreach (AndroidSdkInstance instance in installer.DiscoveredSdkInstances) {
				if (instance == null)
					continue;

				// FindLatest is called with required set, so an SDK instance that offers none of
				// one of these kinds makes the whole computation throw InstallException.
				var set = new List <IAndroidComponent> () {
					FindLatest ("Tools", instance.Components.AllTools (), required: true),
					FindLatest ("Platform Tools", instance.Components.AllPlatformTools (), required: true),
					FindLatest ("Build Tools", instance.Components.AllBuildTools (), required: true),
					FindLatest ("Emulator", instance.Components.AllEmulators (), required: true),
				};

				// ndk is shared across loop iterations. Once an on-disk NDK matches, later
				// instances skip this block and get no NDK component.
				if (ndk == null) {
					IAndroidComponent ndkComponent;

				if (ndkVersion == null) {
					ndkComponent = FindLatest ("NDK", instance.Components.AllNDK (), required: true);
				} else {
					// A requested version must equal a component's revision exactly. If none does,
					// ndkComponent is null and AssertComponentFound below throws when no on-disk
					// NDK matches either.
					ndkComponent = instance.Components.AllNDK ().FirstOrDefault (n => n.Revision == ndkVersion);
				}

					// Without a requested version, the newest component's revision is compared
					// against the NDKs already on disk.
					ndk = FindMatchingNDK (ndkVersion ?? ndkComponent?.Revision, ndks);
					if (ndk == null) {
						// We have to download it
						AssertComponentFound ("NDK", ndkComponent);
						set.Add (ndkComponent);
					}
				}

				set.AddRange (
					instance.Components.AllPlatforms (
						p => p != null && wantedPlatforms.Contains (p.ApiLevel)
					)
				);

				// Levels without a manifest emulator return null from CreateSystemImageSet and add
				// no images.
				foreach (string platform in wantedPlatforms) {
					IEnumerable <IAndroidComponent> images = CreateSystemImageSet (platform, Info.AVDs, imageOpts, instance.Components);
					if (images != null)
						set.AddRange (images);
				}

				instance.ComponentsForInstallation = GetFilteredInstallationSet (instance, set);
			}
		}

		/// <summary>
		/// The SDK installer narrows the candidates to the allowed channels. Then any component
		/// whose path contains the hardware accelerated execution manager name, matched
		/// case-sensitively, is removed from the set.
		/// </summary>
		IList <IAndroidComponent> GetFilteredInstallationSet (AndroidSdkInstance instance, IList <IAndroidComponent> components)
		{
			return installer.GetInstallationSet (instance, components, allowedChannels)
					.Where (c => c.Path.IndexOf ("Hardware_Accelerated_Execution_Manager", StringComparison.Ordinal) < 0)
					.ToList ();
		}

		/// <summary>
		/// Returns null for a null version or an empty or null list. It sets ConsiderOnlyMajorMinor
		/// on the revision passed in, which also changes the caller's object, and returns the first
		/// NDK whose version Equals it.
		/// </summary>
		NdkInstance FindMatchingNDK (AndroidRevision version, List <NdkInstance> allNDKs)
		{
			if (version == null || allNDKs == null || allNDKs.Count == 0)
				return null;

			version.ConsiderOnlyMajorMinor = true;
			return allNDKs.FirstOrDefault (n => version.Equals (n?.Version));
		}

		/// <summary>
		/// Pairs an NDK folder found on disk with the revision read from its source.properties.
		/// </summary>
		sealed class NdkInstance
		{
			public string              Path;
			public AndroidRevision     Version;
		}

		/// <summary>
		/// Reads Pkg.Revision from the source.properties of each known NDK folder. Folders that are
		/// missing, lack the key or hold an invalid revision are skipped. It returns null rather
		/// than an empty list when nothing qualifies, and FindMatchingNDK treats that as no match.
		/// </summary>
		List <NdkInstance> FindAllNDKs ()
		{
			if (AndroidTools.AndroidSdk.AllAndroidNdkPaths == null)
				return null;

			var ret = new List <NdkInstance> ();
			foreach (string path in AndroidTools.AndroidSdk.AllAndroidNdkPaths) {
				if (String.IsNullOrEmpty (path) || !Directory.Exists (path))
					continue;

				string propsPath = Path.Combine (path, "source.properties");
				JavaProperties props = AndroidUtilities.ReadAndroidProperties (propsPath);

				string pkgRevision = props.GetProperty ("Pkg.Revision");
				if (String.IsNullOrEmpty (pkgRevision))
					continue;

				var revision = new AndroidRevision (pkgRevision, false);
				revision.ConsiderOnlyMajorMinor = true;
				if (!revision.IsValid)
					continue;

				ret.Add (new NdkInstance () {
					Path = path,
					Version = revision
				});
			}

			if (ret.Count == 0)
				return null;

			return ret;
		}

		/// <summary>
		/// The highest Revision wins. For an empty list the null result is passed to
		/// AssertComponentFound, which throws when required is set; every caller here sets it.
		/// </summary>
		IAndroidComponent FindLatest (string name, IList<IAndroidComponent> components, bool required)
		{
			IAndroidComponent ret = components.OrderByDescending (c => c.Revision).FirstOrDefault();
			if (ret == null) {
				if (required)
					AssertComponentFound (name, ret);
				return null;
			}

			return ret;
		}

		/// <summary>
		/// Produces the InstallException used when a required SDK component kind has no candidate,
		/// for example "At least a single 'NDK' Android component is required".
		/// </summary>
		void AssertComponentFound (string name, IAndroidComponent component)
		{
			if (component != null)
				return;

			throw new InstallException (String.Format ("At least a single '{0}' Android component is required", name));
		}

		/// <summary>
		/// Resets the detection flags, builds the installer and gives manifest emulators without
		/// ABIs the defaultABI, then picks the SDK. A single instance is taken directly. With
		/// several, an instance already marked Selected wins and always asks the user. Otherwise
		/// the IsDefault instance is taken, and the user is asked if any instance needs an update.
		/// NeedsInstall combines outdated or missing components with missing emulators, and any
		/// install also requires user interaction.
		/// </summary>
		public override bool NeedsUpdate ()
		{
			Log.Info ("Checking if Android SDK needs to be updated/installed");
			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;

			InitInstaller ();

			IList<AndroidSdkInstance>	sdks = installer.DiscoveredSdkInstances;

			// This must run before AvdImagesNeedUpdate, which loops over every emulator's ABIs and
			// would check nothing for an emulator with an empty list.
			foreach (AvdInfo info in Info.AVDs) {
				if (info != null && (info.ABIs == null || info.ABIs.Count <= 0))
					info.ABIs = new List<AndroidSystemImageAbi> () { defaultABI };
			}

			avdImagesNeedUpdate = AvdImagesNeedUpdate ();
			// No discovered instance at all stops detection with an exception, which points the
			// user to their network connection.
			switch (sdks?.Count ?? 0) {
				case 0:
					throw new InvalidOperationException (
						"Android SDK was detected for update, but list of installed SDKs was empty.\n" +
						$"Please check your internet connection and run the installer again. If it fails, file a bug report: {Constants.FWLink.BugReport}"
					);

				case 1:
					selectedSdk = sdks[0];
					break;

				default:
					if (sdks.Any (item => item.Selected)) {
						selectedSdk = sdks.First (item => item.Selected);
						UserInteractionRequired = true;
					} else {
						selectedSdk = sdks.First (item => item.IsDefault);
						foreach (AndroidSdkInstance instance in sdks) {
							if (instance.NeedsUpdate) {
								UserInteractionRequired = true;
								break;
							}
						}
					}
					break;
			}

			// Example: with all components current but one emulator folder lacking userdata.img,
			// NeedsInstall is still true, and Install only creates emulators.
			NeedsInstall = SdkNeedsUpdate (selectedSdk) | avdImagesNeedUpdate;
			if (NeedsInstall)
				Log.Info ("Android SDK needs to be updated/installed");
			UserInteractionRequired = UserInteractionRequired || NeedsInstall;
			// An SDK whose version has major part 0 counts as not installed, even though it was
			// selected.
			IsInstalled = selectedSdk.Version.Major > 0;

			return NeedsInstall;
		}

		/// <summary>
		/// Outdated or missing components in the instance's installation set mean an update is
		/// needed. An instance whose set was never computed throws instead of reporting false.
		/// </summary>
		bool SdkNeedsUpdate (AndroidSdkInstance instance)
		{
			IList <IAndroidComponent> set = GetInstanceComponentSet (instance);
			if (set == null)
				throw new InvalidOperationException (String.Format ("Android SDK instance {0} has no associated components", instance.Path));

			return set.AnyOutdated () || set.AnyNotInstalled ();
		}

		/// <summary>
		/// Drops a leading 'r' and parses the rest as an unsigned whole number. "r27" gives major
		/// 27 and minor 0 before CloneFillWithZeros. Anything that is not a plain number, such as
		/// "27.0", or an empty value gives 0.0.0.0.
		/// </summary>
		Version GetMyVersion ()
		{
			string v = Info.Version;
			Version ret = null;

			if (!String.IsNullOrEmpty (v)) {
				if (v [0] == 'r')
					v = v.Substring (1);

				uint n;
				if (UInt32.TryParse (v, out n))
					ret = new Version ((int) n, 0).CloneFillWithZeros ();
			}

			if (ret == null)
				ret = new Version (0, 0, 0, 0);

			return ret;
		}

		/// <summary>
		/// Queues the SDK selection dialog only when NeedsUpdate or an earlier step set
		/// UserInteractionRequired. The dialog starts with Proceed false, so closing it without
		/// confirming aborts.
		/// </summary>
		public override void ScheduleUserInteractions()
		{
			if (!UserInteractionRequired)
				return;

			Log.Info ("Asking user to select the Android SDK to update");
			var si = new AndroidSelectSdkInteraction (this, installer) {
				Proceed = false,
				InteractionId = 1,
				AvailableSdks = installer.DiscoveredSdkInstances,
				MainSDKVersion = Info.Version as string
			};
			InstallationState.Instance.UserInteractions.Add (si);
		}

		/// <summary>
		/// Checks the .android folder in the home folder and its contents first, then the SDK path,
		/// passing the "sources" folder name and true to the helper. It stops at the first check
		/// that reports broken permissions.
		/// </summary>
		public bool AreAndroidPermissionsBroken (string sdkPath)
		{
			return FilePermissionsHelper.ArePermissionsBroken (GetAndroidHomePath ()) ||
				FilePermissionsHelper.ArePermissionsBrokenInDirectoryContents (GetAndroidHomePath ()) ||
				FilePermissionsHelper.ArePermissionsBroken (sdkPath, "sources", true) ||
				FilePermissionsHelper.ArePermissionsBrokenInDirectoryContents (sdkPath, "sources", true);
		}

		/// <summary>
		/// Ignores interaction states of other types. Without Proceed it marks the installation as
		/// aborted and leaves the earlier selection as it is. Otherwise the first Selected instance
		/// wins, or the first IsOfficial one when the default location was requested. Having no
		/// choice aborts and throws. The component sets are then rebuilt and NeedsInstall
		/// recomputed, reusing the avdImagesNeedUpdate value from NeedsUpdate.
		/// </summary>
		public override void UserInteractionComplete (IUserInteractionState theState)
		{
			var si = theState as AndroidSelectSdkInteraction;
			if (si == null)
				return;
			if (!si.Proceed) {
				Log.Warning ("User chose no SDK to use in installation.");
				si.AbortInstallation = true;
				return;
			}

			selectedSdk = null;
			if (si.AvailableSdks != null && si.AvailableSdks.Count > 0) {
				selectedSdk = si.AvailableSdks.FirstOrDefault (instance => instance != null && instance.Selected);
				if (selectedSdk == null && si.UseDefaultSdkLocation) {
					// Arbitrary, since none of the instances is officially the default selected one.
					selectedSdk = si.AvailableSdks.FirstOrDefault (instance => instance != null && instance.IsOfficial);
				}
			}

			if (selectedSdk == null) {
				si.AbortInstallation = true;
				throw new InstallException ("No Android SDK location selected for installation.");
			}

			// Re-init the component sets based on what the user selected.
			InitInstallationComponents ();

			Log.Info ("User chose to update Android SDK at: {0}", selectedSdk.Path);
			if (!SdkNeedsUpdate (selectedSdk) && !avdImagesNeedUpdate) {
				DetectionResult = SoftwareItemDetectionResult.Present;
				NeedsInstall = false;
			} else {
				DetectionResult = SoftwareItemDetectionResult.Present;
				NeedsInstall = true;
			}

			si.AbortInstallation = false;
		}

		/// <summary>
		/// The same AuthorizationServices instance is passed by reference to both calls, for the
		/// .android folder first and then the SDK path.
		/// </summary>
		public void FixPermissions (string sdkPath)
		{
			var auth = new AuthorizationServices ("Installer needs to fix folder permissions.");
			FilePermissionsHelper.FixPermissions (GetAndroidHomePath (), ref auth);
			FilePermissionsHelper.FixPermissions (sdkPath, ref auth);
		}

		/// <summary>
		/// Builds the download list from the selected SDK's outdated or missing components.
		/// Archives without an owner or URL are logged and skipped. Every URL is tagged with the
		/// drive that holds the SDK path and recorded by owner display name. Duplicate URLs are
		/// removed at the end, keeping the first, so an archive shared by two components is queued
		/// once.
		/// </summary>
		DownloadServiceWorkItem GetDownloadsWorkItem ()
		{
			if (selectedSdk == null)
				throw new InvalidOperationException ("No selected SDK");

			string driveForPath = Utilities.GetDriveForPath (selectedSdk.Path);

			var item = new DownloadServiceWorkItem();
			List<DownloadItemUrl> urls = new List<DownloadItemUrl>();
			DownloadItemUrl url;

			componentToUrl = new Dictionary<string, DownloadItemUrl> (StringComparer.Ordinal);

			IList <IAndroidComponent> set = GetInstanceComponentSet (selectedSdk);
			IList<Archive> archives = installer.GetDownloadItems (set.AllOutdatedOrMissing ());
			if (archives != null && archives.Count > 0) {
				Log.Info ("{0} Android SDK components need to be downloaded.", archives.Count);
				foreach (Archive archive in archives) {
					if (archive.Owner == null) {
						Log.Error (String.Format ("Android archive without owner. Report as a bug, please (URL: {0})", archive.Url));
						continue;
					}

					if (archive.Url == null) {
						Log.Error (String.Format ("Android SDK component '{0}' is missing archive URL", archive.Owner.DisplayName));
						continue;
					}

					Log.Debug (String.Format ("Enqueueing Android SDK component for download: {0} ({1})", archive.Owner.DisplayName, archive.Url));

					url = new DownloadItemUrl();
					url.Url = archive.Url.ToString ();
					url.DestinationDrive = driveForPath;
					componentToUrl [archive.Owner.DisplayName] = url;
					urls.Add (url);
				}
			}

			urls = urls.DistinctBy(u => u.Url).ToList();

			item.Urls = urls;
			return item;
		}

		/// <summary>
		/// Without a selected SDK this only logs. Otherwise the work item is kept in DownloadItem
		/// as well as queued.
		/// </summary>
		public override void EnqueueDownloads ()
		{
			if (selectedSdk == null) {
				Log.Error ("No selected SDK, cannot enqueue downloads");
				return;
			}

			DownloadItem = GetDownloadsWorkItem ();
			EnqueueDownloadItem (DownloadItem);
		}

		/// <summary>
		/// The size is zero when nothing is outdated or missing. Otherwise the selected SDK
		/// computes it from those components, and the total is set to the same value because this
		/// item has no other downloads.
		/// </summary>
		public override void CalculateDownloadSize ()
		{
			if (selectedSdk == null)
				return;

			IList <IAndroidComponent> set = GetInstanceComponentSet (selectedSdk);
			IList <IAndroidComponent> archives = set.AllOutdatedOrMissing ();
			DownloadSize = (ulong) (archives != null && archives.Any () ? selectedSdk.GetDownloadSize (installer, archives, false) : 0);
			TotalDownloadSize = DownloadSize;
		}

		/// <summary>
		/// Puts a line break before each piece except the first. Two messages become "A", a line
		/// break, then "B", with no trailing break.
		/// </summary>
		static void Append (StringBuilder sb, string s)
		{
			if (sb.Length > 0)
				sb.AppendLine ();
			sb.Append (s);
		}

		/// <summary>
		/// Adds one localized line for each component kind with outdated items (platforms, platform
		/// tools, tools, build tools, add-ons and NDK), plus one line when emulators need creating.
		/// Components that are only missing add no line. If no line was added, it returns false
		/// with all three outputs null.
		/// </summary>
		public override bool GetAdditionalInfo (out string linkTitle, out string title, out string detail)
		{
			linkTitle = title = detail = null;

			if (selectedSdk == null)
				return false;

			var sb = new StringBuilder ();
			IList <IAndroidComponent> set = GetInstanceComponentSet (selectedSdk);
			IList<IAndroidComponent> components = set.AllPlatforms ();
			if (components.AnyOutdated ())
				Append (sb, Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadAPIs);

			components = set.AllPlatformTools ();
			if (components.AnyOutdated ())
				Append (sb, Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadPlatformTools);

			if (set.AllTools ().AnyOutdated ())
				Append (sb, Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadTools);

			if (set.AllBuildTools ().AnyOutdated ())
				Append (sb, Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadBuildTools);

			if (set.AllAddons ().AnyOutdated ())
				Append (sb, Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadAddons);

			if (avdImagesNeedUpdate)
				Append (sb, Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_UpdateAVDS);

			if (set.AllNDK ().AnyOutdated ())
				Append (sb, Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadNDK);

			if (sb.Length == 0) {
				linkTitle = title = detail = null;
				return false;
			}

			linkTitle = Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_LinkTitle;
			title = Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_Title;
			detail = sb.ToString ();

			return true;
		}

		/// <summary>
		/// Forwards each progress message from the SDK installer to this item's status line.
		/// </summary>
		void InstallerInstallationProgress (object sender, InstallationProgressEventArgs args)
		{
			UpdateStatus (args.Message);
		}

		/// <summary>
		/// Waits for downloads only when the installer reports archives for the selected SDK, then
		/// records each downloaded file on its archive. Inside the try it reports status, raises
		/// the start event, subscribes to progress and installs outdated or missing components. It
		/// then sets the IDE's SDK path, creates emulators if needed and raises the post-install
		/// event. Errors are logged, and those that are not InstallException are wrapped. The
		/// finally block always raises the end event and unsubscribes.
		/// </summary>
		public override bool Install(uint tryNumber)
		{
			if (selectedSdk == null)
				throw new InstallException ("No selected Android SDK, cannot proceed with installation.");

			IList<Archive> archives = installer.GetDownloadItems (selectedSdk, true);
			bool shouldDownload = archives != null && archives.Count > 0;
			DownloadServiceWorkItem itemForDownload = null;
			if (shouldDownload) {
				WaitForDownloadToFinish(tryNumber);

				itemForDownload = ValidateDownloadItem();
				downloadedPaths = itemForDownload.DownloadedFilePaths;
				foreach (KeyValuePair<string, string> kvp in downloadedPaths) {
					if (!string.IsNullOrEmpty(kvp.Key) && !string.IsNullOrEmpty(kvp.Value)) {
						// Download keys are matched to archive URLs ignoring case. A downloaded
						// file with no matching archive is left unused.
						Archive archive = archives.Where(a => a != null && string.Compare(kvp.Key, a.Url.ToString(), StringComparison.OrdinalIgnoreCase) == 0).FirstOrDefault();
						if (archive != null) {
							archive.DownloadedFilePath = kvp.Value;
						}
					}
				}
			} else {
				downloadedPaths = null;
			}

			try {
				Log.Info("Installing Android SDK and components.");
				UpdateStatus(Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.Status_Installing);
				OnInstallationStart ();
				KillAndroidProcesses (selectedSdk.Path);
				// Subscribing inside the try means the finally block removes the handler even when
				// installation throws.
				installer.InstallationProgress += InstallerInstallationProgress;
				installer.Install (selectedSdk, GetInstanceComponentSet (selectedSdk).AllOutdatedOrMissing (), downloadMissing: true);

				// Tell the IDE about our selection of a "default" SDK location.
				Log.Info ("Resetting IDE's Android SDK location to '{0}'", selectedSdk.Path);
				// This runs before emulator creation, so the IDE points at this SDK even if
				// creating an emulator later fails.
				AndroidTools.AndroidSdk.SetPreferredAndroidSdkPath (selectedSdk.Path);

				if (avdImagesNeedUpdate) {
					try {
						CreateAvds (selectedSdk.Path);
					} catch (InstallException) {
						throw;
					} catch (Exception ex) {
						throw new InstallException (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AVDCreationFailed, ex);
					} finally {
						UpdateStatus (String.Empty);
					}
				} else {
					Log.Debug ("No Android Emulators need to be created for this SDK");
				}

				if (!string.IsNullOrEmpty (selectedSdk.Path)) {
					// SoftwareItemState is used through dynamic, so SdkInstallationPath is bound
					// at run time rather than checked when compiling.
					dynamic state = new SoftwareItemState ();
					state.SdkInstallationPath = selectedSdk.Path;
					OnPostInstall (new SoftwareItemPostInstallEventArgs {
						State = state,
					});
				}

				return true;
			} catch (InstallException ie) {
				Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Other, ie, true, "Android SDK", "Install");
				throw;
			} catch (Exception ex) {
				Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Other, ex, true, "Android SDK", "Install");
				throw new InstallException (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AndroidInstallFailed, ex);
			} finally {
				OnInstallationEnd ();
				installer.InstallationProgress -= InstallerInstallationProgress;
			}
		}

		/// <summary>
		/// Uses |= rather than stopping at the first hit, so every missing emulator is checked and
		/// logged.
		/// </summary>
		bool AvdImagesNeedUpdate ()
		{
			List <AvdInfo> avdInfos = Info.AVDs;
			if (avdInfos == null || avdInfos.Count == 0)
				return false;

			bool ret = false;
			foreach (AvdInfo info in avdInfos) {
				ret |= AvdNeedsUpdate (info);
			}

			return ret;
		}

		/// <summary>
		/// Checks every ABI and tag pair of the emulator. An emulator with no tags never reports
		/// that it needs an update.
		/// </summary>
		bool AvdNeedsUpdate (AvdInfo info)
		{
			bool ret = false;

			foreach (AndroidSystemImageAbi abi in info.ABIs) {
				foreach (string tagId in info.Tags) {
					ret |= AvdNeedsUpdate (info, tagId, abi);
				}
			}

			return ret;
		}

		bool AvdNeedsUpdate (AvdInfo info, string tagId, AndroidSystemImageAbi abi)
		{
			string name = GetAvdName (info, abi, tagId);
			string basePath, avdPath, relPath;
			GetAvdPaths (info, name, out basePath, out avdPath, out relPath);

			Log.Debug ("Android Emulator paths: base: {0}; AVD: {1}", basePath, avdPath);
			if (String.IsNullOrEmpty (avdPath))
				return false;

			bool ret = false;

			// A missing folder, config.ini or userdata.img all count as needing creation.
			// AvdExists checks them in that order.
			if (!AvdExists (avdPath)) {
				Log.Info ("Android Emulator '{0}' needs to be created.", info.Name);
				ret = true;
			}

			return ret;
		}

		/// <summary>
		/// Creates the .android folder and overwrites advancedFeatures.ini with a single "HVF = on"
		/// line. It then loads the comma-separated list of emulators recorded earlier and creates
		/// each manifest emulator. Only a failure to create the folder or the ini file stops the
		/// whole method. A failure on one emulator is logged and the loop moves on to the next.
		/// </summary>
		void CreateAvds (string basePath)
		{
			Log.Debug ("Creating AVDs");
			List <AvdInfo> avdInfos = Info.AVDs;
			if (avdInfos == null || avdInfos.Count == 0) {
				Log.Info ("No Android Emulator configurations found in the manifest. Skipping creation.");
				return;
			}

			Log.Info ("Adding support for native hypervisor");
			string androidHomePath = GetAndroidHomePath ();

			try {
				if (!Directory.Exists (androidHomePath))
					Directory.CreateDirectory (androidHomePath);
			} catch (Exception ex) {
				throw new InstallException (String.Format ("Failed to create .android directory '{0}'", androidHomePath), ex);
			}

			string advancedIniPath = GetAdvancedFeaturesIniPath ();
			try {
				// The file is opened with append false, so any lines it held before are replaced.
				using (var sw = new StreamWriter (advancedIniPath, false, noBOMEncoding)) {
					sw.WriteLine ("HVF = on");
				}
			} catch (Exception ex) {
				throw new InstallException (String.Format ("Failed to configure native hypervisor at '{0}'", advancedIniPath), ex);
			}

			var avdList = new List <string> ();
			string ourList = GetOurAvdList ();

			if (!String.IsNullOrEmpty (ourList)) {
				// Tokens are trimmed and empty ones skipped, so " A, ,B" gives ["A", "B"].
				foreach (string token in ourList.Split (new char [] {','}, StringSplitOptions.None)) {
					string avd = token.Trim ();
					if (String.IsNullOrEmpty (avd))
						continue;
					avdList.Add (avd);
				}
			}

			foreach (AvdInfo avdInfo in avdInfos) {
				if (avdInfo == null)
					continue;

				Exception ex = null;

				UpdateStatus(Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.Status_CreatingAVD, avdInfo.Name);
				try {
					CreateAvd (basePath, avdInfo, avdList);
				} catch (InstallException ie) {
					if (ie.InnerException != null)
						ex = ie.InnerException;
					else
						ex = ie;
					Log.Error ("Could not create Android Emulator '{0}'. {1}", avdInfo.Name, ie.Message);
					Log.Info ("You can create the emulator manually using the emulator manager");
				} catch (Exception e) {
					ex = e;
				}

				if (ex != null)
					Log.Exception ("Creation of Android Emulator '{0}' failed with exception,", ex, avdInfo.Name);

				Log.Info ("You can create the emulator manually using the emulator manager");
			}
		}

		string GetAndroidHomePath ()
		{
			return Path.Combine (Utilities.HomeDirectory, ".android");
		}

		string GetAdvancedFeaturesIniPath ()
		{
			return Path.Combine (GetAndroidHomePath (), "advancedFeatures.ini");
		}

		string GetAvdFolderPath ()
		{
			return Path.Combine (GetAndroidHomePath (), "avd");
		}

		/// <summary>
		/// Turns a manifest value into an ini value. Null gives deflt, bool and bool? give "yes" or
		/// "no", and any other type gives its ToString, or deflt if that string is empty. For
		/// example, GetAvdConfig&lt;bool?&gt;(true) gives "yes", and
		/// GetAvdConfig&lt;uint?&gt;(null, "512") gives "512".
		/// </summary>
		static string GetAvdConfig <T> (T o, string deflt = null)
		{
			if (o == null)
				return deflt;

			if (typeof (T) == typeof (bool) || typeof (T) == typeof (bool?)) {
				// A non-null bool? boxes to a plain bool, so the cast through object works for
				// both bool types.
				bool b = (bool) (object) o;
				if (!b)
					return "no";
				return "yes";
			}

			string ret = o.ToString ();
			if (!String.IsNullOrEmpty (ret))
				return ret;

			return deflt;
		}

		/// <summary>
		/// For the name "MyPhone", the base path is .android/avd in the home folder, the full path
		/// is .android/avd/MyPhone.avd, and the relative path is avd/MyPhone.avd. A null info gives
		/// three nulls, which callers treat as nothing to check.
		/// </summary>
		static void GetAvdPaths (AvdInfo info, string avdName, out string avdBasePath, out string avdPath, out string avdRelPath)
		{
			if (info == null) {
				avdBasePath = null;
				avdPath = null;
				avdRelPath = null;
				return;
			}

			avdBasePath = Path.Combine (Utilities.HomeDirectory, ".android", "avd");
			string dirName = avdName + ".avd";

			avdRelPath = Path.Combine ("avd", dirName);
			avdPath = Path.Combine (avdBasePath, dirName);
		}

		/// <summary>
		/// An emulator counts as existing only when its folder, its config.ini and its userdata.img
		/// are all present.
		/// </summary>
		static bool AvdExists (string avdPath)
		{
			Log.Debug ("Checking whether Android Emulator exists at {0}", avdPath);

			if (String.IsNullOrEmpty (avdPath)) {
				Log.Debug ("Android Emulator path is empty");
				return false;
			}

			if (!Directory.Exists (avdPath)) {
				Log.Debug ("Android Emulator directory does not exist");
				return false;
			}

			string p = Path.Combine (avdPath, "config.ini");
			if (!File.Exists (p)) {
				Log.Debug ("Android Emulator configuration not found at {0}", p);
				return false;
			}

			p = Path.Combine (avdPath, "userdata.img");
			if (!File.Exists (p)) {
				Log.Debug ("Android Emulator user data not found at {0}", p);
				return false;
			}

			Log.Debug ("Android Emulator found at {0}", avdPath);
			return true;
		}

		/// <summary>
		/// Maps the ABI to the emulator's CPU arch and ABI type. ARM, ARM64 and any other value all
		/// become arm and armeabi-v7a. It then looks for userdata.img under the SDK in three
		/// places, in order. It returns the third path even if missing, and the caller checks it.
		/// relativeImageDirectory is left as the folder of the returned candidate. Example:
		/// android-27, google_apis and X86 give system-images/android-27/google_apis/x86/ first.
		/// </summary>
		static string GetAvdUserDataImagePath (string basePath, string target, string platformPath, AndroidSystemImageAbi abi, string tagId, out string relativeImageDirectory, out string abiName, out string abiType)
		{
			// An empty tag falls back to "default", so the first lookup uses the default system
			// image folder.
			tagId = String.IsNullOrEmpty (tagId) ? "default" : tagId;
			switch (abi) {
				case AndroidSystemImageAbi.X86:
					abiName = "x86";
					abiType = "x86";
					break;

				case AndroidSystemImageAbi.X86_64:
					abiName = "x86_64";
					abiType = "x86_64";

					break;

				case AndroidSystemImageAbi.ARM:
				case AndroidSystemImageAbi.ARM64:
				default:
					abiName = "arm";
					abiType = "armeabi-v7a";
					break;
			}

			string imagePath;
			relativeImageDirectory = Path.Combine ("system-images", target, tagId, abiType) + Path.DirectorySeparatorChar;
			imagePath = Path.Combine (basePath, relativeImageDirectory, "userdata.img");
			if (File.Exists (imagePath)) {
				return imagePath;
			}

			relativeImageDirectory = Path.Combine ("system-images", target, abiType);
			imagePath = Path.Combine (basePath, relativeImageDirectory, "userdata.img");
			if (File.Exists (imagePath)) {
				return imagePath;
			}

			// Last candidate: the platform's own images folder. Its path is returned whether it
			// exists or not.
			relativeImageDirectory = Path.Combine ("platforms", target, "images");
			return Path.Combine (basePath, relativeImageDirectory, "userdata.img");
		}

		/// <summary>
		/// Creates one emulator for every ABI and tag pair of the manifest entry, stopping at the
		/// first pair that throws.
		/// </summary>
		void CreateAvd (string basePath, AvdInfo info, List <string> avdList)
		{
			foreach (AndroidSystemImageAbi abi in info.ABIs) {
				foreach (string tagId in info.Tags) {
					CreateAvd (basePath, info, avdList, tagId, abi);
				}
			}
		}

		/// <summary>
		/// Uses the manifest Name, or DEFAULT_AVD_NAME when it is empty, with spaces and tabs
		/// turned into underscores. For example, "My Phone" becomes "My_Phone".
		/// </summary>
		string GetAvdName (AvdInfo info, AndroidSystemImageAbi abi, string tagId)
		{
			return $"{GetAvdConfig (info.Name, DEFAULT_AVD_NAME).Replace (' ', '_').Replace ('\t', '_')}";
		}

		/// <summary>
		/// Requires the platforms/android-&lt;level&gt; folder. If the emulator already exists it
		/// only records the name. Otherwise it finds the user data image and creates the .avd
		/// folder. It then writes &lt;name&gt;.ini beside the folder and config.ini inside it,
		/// copies userdata.img, runs mksdcard for sdcard.img and records the name. Every failing
		/// step throws InstallException, which CreateAvds logs.
		/// </summary>
		void CreateAvd (string basePath, AvdInfo info, List <string> avdList, string tagId, AndroidSystemImageAbi abi)
		{
			string name = GetAvdName (info, abi, tagId);
			string avdTarget = info.BasePlatform;
			// A BasePlatform of "27" gives "android-27". An empty BasePlatform uses
			// DEFAULT_AVD_PLATFORM.
			string target = $"android-{GetAvdConfig<string> (avdTarget, DEFAULT_AVD_PLATFORM)}";
			// A size of 512 gives "512M", the form that both the sdcard.size key and mksdcard
			// receive; without a size there is no card.
			string sdCard = info.SdCardSize == null ? null : $"{GetAvdConfig<uint?> (info.SdCardSize)}M";
			string ramSize = GetAvdConfig<uint?> (info.RamSize, DEFAULT_AVD_RAM_SIZE);
			string skinName = GetAvdConfig<string> (info.SkinName, DEFAULT_AVD_SKIN);

			string platformPath = Path.Combine (basePath, "platforms", target);
			Log.Debug ("Creating Android Emulator {0}", name);
			if (!Directory.Exists (platformPath)) {
				throw new InstallException ($"Android platform directory '{platformPath}' not found");
			}

			string avdBasePath, avdPath, avdRelPath;
			GetAvdPaths (info, name, out avdBasePath, out avdPath, out avdRelPath);
			if (AvdExists (avdPath)) {
				Log.Debug ("Android Emulator {0} at {1} already exists", name, avdPath);
				SaveAvdList (avdList, name);
				return;
			}

			string userDataImagePath = GetAvdUserDataImagePath (basePath, target, platformPath, abi, tagId, out string imgSystemDir, out string imgAbi, out string imgAbiType);
			if (!File.Exists (userDataImagePath)) {
				throw new InstallException ($"User data image file for Android Emulator does not exist in '{userDataImagePath}'");
			}

			try {
				if (!Directory.Exists (avdPath))
					Directory.CreateDirectory (avdPath);
			} catch (Exception ex) {
				throw new InstallException ($"Failed to create Android Emulator directory '{avdPath}'", ex);
			}

			string configFile = Path.Combine (avdBasePath, name + ".ini");
			string imgAbiDisplayName = null;
			Log.Debug ("Generating Android Emulator configuration file {0}", configFile);
			try {
				using (var sw = new StreamWriter (configFile, false, noBOMEncoding)) {
					sw.WriteLine ("avd.ini.encoding=UTF-8");
					sw.WriteLine ("path={0}", avdPath);
					sw.WriteLine ("path.rel={0}", avdRelPath);

					// When the image folder's source.properties names an add-on vendor, the target
					// becomes vendor:tag:level. For example, vendor "Acme", tag display "Default"
					// and level "27" give "Acme:Default:27". Otherwise the target stays
					// android-<level>. A read failure is only logged and leaves the plain target.
					string srcProperties = Path.Combine (basePath, imgSystemDir, "source.properties");
					string iniTarget = target;
					if (File.Exists (srcProperties)) {
						var props = new JavaProperties ();
						string addonName = null;
						string addonTag = null;
						try {
							using (var input = File.OpenRead (srcProperties)) {
								props.Load (input);
								addonName = props.GetProperty ("Addon.VendorDisplay", null).SafeTrim ();
								// A missing tag display falls back to "default", and this value is
								// also written as tag.display in config.ini.
								addonTag = props.GetProperty ("SystemImage.TagDisplay", "default");
							}
						} catch (Exception ex) {
							Log.Warning ("Failed to read {0}, assuming system image is not an addon. {1}", srcProperties, ex.Message);
						}

						imgAbiDisplayName = addonTag;
						if (!String.IsNullOrEmpty (addonName)) {
							Log.Debug ("System image in {0} appears to be an add-on. Using three-elemment target", Path.GetDirectoryName (srcProperties));
							iniTarget = $"{addonName}:{addonTag}:{avdTarget}";
						}
					}

					sw.WriteLine ("target={0}", iniTarget);
				}
			} catch (Exception ex) {
				throw new InstallException ($"Failure to write Android Emulator ini file '{configFile}'. You can create an emulator manually using the emulator manager", ex);
			}

			configFile = Path.Combine (avdPath, "config.ini");
			Log.Debug ("Generating emulator configuration file {0}", configFile);
			try {
				using (var sw = new StreamWriter (configFile, false, noBOMEncoding)) {
					sw.WriteLine ("avd.ini.encoding=UTF-8");
					if (!String.IsNullOrEmpty (tagId))
						sw.WriteLine ("tag.id={0}", tagId);

					if (!String.IsNullOrEmpty (imgAbiDisplayName))
						sw.WriteLine ("tag.display={0}", imgAbiDisplayName);

					sw.WriteLine ("hw.sdCard={0}", sdCard == null ? "no" : "yes");
					if (sdCard != null)
						sw.WriteLine ("sdcard.size={0}", sdCard);

					sw.WriteLine ("skin.name={0}", skinName);
					// skin.path points to platforms/<target>/skins/<skin> when that folder exists
					// under the SDK. Otherwise it is just the skin name.
					string skinPath = Path.Combine ("platforms", target, "skins", skinName);
					sw.WriteLine ("skin.path={0}", Directory.Exists (Path.Combine (basePath, skinPath)) ? skinPath : skinName);
					string s = GetAvdConfig<bool?> (info.SkinDynamic, "no");
					sw.WriteLine ("skin.dynamic={0}", s);
					sw.WriteLine ("hw.cpu.arch={0}", imgAbi);

					s = GetAvdConfig<string> (info.CPUModel, null);
					if (!String.IsNullOrEmpty (s))
						sw.WriteLine ("hw.cpu.model={0}", s);

					s = GetAvdConfig<uint?> (info.CPUCores, null);
					if (!String.IsNullOrEmpty (s))
						sw.WriteLine ("hw.cpu.ncores={0}", s);

					sw.WriteLine ("abi.type={0}", imgAbiType);
					sw.WriteLine ("hw.ramSize={0}", ramSize);
					sw.WriteLine ("image.sysdir.1={0}", imgSystemDir);
					sw.WriteLine ("vm.heapSize={0}", GetAvdConfig<uint?> (info.HeapSize, DEFAULT_AVD_HEAPSIZE));
					sw.WriteLine ("hw.lcd.density={0}", GetAvdConfig<uint?> (info.LcdDensity, DEFAULT_AVD_LCDDENSITY));

					// ARM64 images get a fixed CPU model line in addition to any model line taken
					// from the manifest above.
					if (abi == AndroidSystemImageAbi.ARM64)
						sw.WriteLine ("hw.cpu.model=cortex-a8");

					// Optional hardware keys are written only when the manifest sets them. The
					// cameras default to "none" and mainKeys, trackBall and dPad default to "no",
					// so those keys are always present.
					s = GetAvdConfig<bool?> (info.Accelerometer, null);
					if (!String.IsNullOrEmpty (s))
						sw.WriteLine ("hw.accelerometer={0}", s);

					s = GetAvdConfig<bool?> (info.AudioInput, null);
					if (!String.IsNullOrEmpty (s))
						sw.WriteLine ("hw.audioInput={0}", s);

					s = GetAvdConfig<bool?> (info.AudioOutput, null);
					if (!String.IsNullOrEmpty (s))
						sw.WriteLine ("hw.audioOutput={0}", s);

					s = GetAvdConfig<bool?> (info.Battery, null);
					if (!String.IsNullOrEmpty (s))
						sw.WriteLine ("hw.battery={0}", s);

					s = GetAvdConfig<AVDCameraType?> (info.CameraFront, "none");
					sw.WriteLine ("hw.camera.front={0}", s);

					s = GetAvdConfig<AVDCameraType?> (info.CameraBack, "none");
					sw.WriteLine ("hw.camera.back={0}", s);

					s = GetAvdConfig<bool?> (info.Gps, null);
					if (!String.IsNullOrEmpty (s))
						sw.WriteLine ("hw.gps={0}", s);

					s = GetAvdConfig<bool?> (info.GPUEnabled, null);
					if (!String.IsNullOrEmpty (s))
						sw.WriteLine ("hw.gpu.enabled={0}", s);

					s = GetAvdConfig<bool?> (info.GsmModem, null);
					if (!String.IsNullOrEmpty (s))
						sw.WriteLine ("hw.gsmModem={0}", s);

					s = GetAvdConfig<bool?> (info.TouchScreen, null);
					if (!String.IsNullOrEmpty (s))
						sw.WriteLine ("hw.touchScreen={0}", s);

					s = GetAvdConfig<bool?> (info.Keyboard, null);
					if (!String.IsNullOrEmpty (s))
						sw.WriteLine ("hw.keyboard={0}", s);

					s = GetAvdConfig<bool?> (info.MainKeys, "no");
					sw.WriteLine ("hw.mainKeys={0}", s);

					s = GetAvdConfig<bool?> (info.KeyboardLid, null);
					if (!String.IsNullOrEmpty (s))
						sw.WriteLine ("hw.keyboard.lid={0}", s);

					s = GetAvdConfig<bool?> (info.TrackBall, "no");
					sw.WriteLine ("hw.trackBall={0}", s);

					s = GetAvdConfig<bool?> (info.OrientationSensor, null);
					if (!String.IsNullOrEmpty (s))
						sw.WriteLine ("hw.sensors.orientation={0}", s);

					s = GetAvdConfig<bool?> (info.ProximitySensor, null);
					if (!String.IsNullOrEmpty (s))
						sw.WriteLine ("hw.sensors.proximity={0}", s);

					s = GetAvdConfig<uint?> (info.DataPartitionSize, null);
					if (!String.IsNullOrEmpty (s))
						sw.WriteLine ("disk.dataPartition.size={0}M", s);

					s = GetAvdConfig<bool?> (info.DPad, "no");
					sw.WriteLine ("hw.dPad={0}", s);
				}
			} catch (Exception ex) {
				throw new InstallException ($"Failure to write Android Emulator configuration file '{configFile}'. You can create an emulator manually using the emulator manager.", ex);
			}

			string dataFile = Path.Combine (avdPath, "userdata.img");
			Log.Debug ("Copying user data image from {0} to {1}", userDataImagePath, dataFile);
			try {
				// File.Copy is called without overwrite, so an existing userdata.img in the folder
				// makes this throw, wrapped as InstallException.
				File.Copy (userDataImagePath, dataFile);
			} catch (Exception ex) {
				throw new InstallException ($"Failure to copy user data image file from '{userDataImagePath}' to '{dataFile}'", ex);
			}

			// With a card size, mksdcard is run from the SDK's tools folder with a hidden window. The
			// -l option passes the card label, followed by the size and the target sdcard.img. A
			// non-zero exit code logs the tool's output and throws.
			if (sdCard != null) {
				string mkSdCardCommand = Path.Combine (basePath, "tools", sdkComponents ["mksdcard"]);
				int status = 0;
				try {
					dataFile = Path.Combine (avdPath, "sdcard.img");
					Log.Debug ("Generating SD card image {0}", dataFile);
					string output = CommonUtilities.RunCommand ((string) null, mkSdCardCommand, ref status, false, psi => psi.WindowStyle = ProcessWindowStyle.Hidden, "-l X.A", sdCard, dataFile);

					if (status != 0) {
						Log.Info ("{0} returned with error code {1}, output follows", mkSdCardCommand, status);
						Log.Info (output);
						throw new InstallException (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.SDImageCreationFailed);
					}
				} catch (InstallException) {
					throw;
				} catch (Exception ex) {
					throw new InstallException (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.SDImageCreationFailed, ex);
				}
			}

			Log.Debug ("Android Emulator '{0}' created in '{1}'.", name, avdPath);
			SaveAvdList (avdList, name);
		}

		/// <summary>
		/// Ensures the installer exists, then lists every archive URL in the installation set of
		/// the first non-null discovered instance, whichever SDK is selected. An archive with a
		/// null Url adds a null entry to the list.
		/// </summary>
		List<string> GetAllDownloadURLs ()
		{
			InitInstaller ();

			if (installer == null)
				throw new InvalidOperationException("Installer hasn't been created and initialized yet");

			var components = installer.DiscoveredSdkInstances?.FirstOrDefault (i => i != null)?.ComponentsForInstallation;
			if (components == null)
				throw new InvalidOperationException ("No SDK instance with a valid set of components selected for installation found");

			try {
				var list = new List <string> ();
				foreach (IAndroidComponent comp in components) {
					if (comp == null)
						continue;

					list.AddRange (comp.Archives.Where (a => a != null).Select(a => a.Url?.ToString()));
				}

				return list;
			} catch (Exception ex) {
				throw new InstallException (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.CouldNotGetComponentList, ex);
			}
		}

		/// <summary>
		/// Throws rather than returning null, so callers can use the set directly. A missing set
		/// means InitInstallationComponents never ran for this instance.
		/// </summary>
		IList <IAndroidComponent> GetInstanceComponentSet (AndroidSdkInstance instance)
		{
			if (instance == null)
				throw new ArgumentNullException (nameof (instance));

			if (instance.ComponentsForInstallation == null)
				throw new InvalidOperationException ($"Internal error: SDK at {instance.Path} has no installation component set");

			return instance.ComponentsForInstallation;
		}

		/// <summary>
		/// Tool paths are relative. The "manager" entry is relative to the SDK root, and CreateAvd
		/// resolves "mksdcard" under the tools folder. mksdcard is the only entry read in this
		/// class.
		/// </summary>
		static void InitSdkComponents ()
		{
			sdkComponents ["manager"] = Path.Combine ("tools", "lib", "sdkmanager.jar");
			sdkComponents ["emulator"] = "emulator";
			sdkComponents ["android"] = "android";
			sdkComponents ["adb"] = "adb";
			sdkComponents ["mksdcard"] = "mksdcard";
			sdkComponents ["aapt"] = "aapt";
		}

		void KillAndroidProcesses (string targetPath)
		{
		}

		/// <summary>
		/// The list lives in the user's application data folder, under MonoForAndroid/avd_list.txt.
		/// </summary>
		string GetAvdListLocation ()
		{
			return Path.Combine (Utilities.UserApplicationDataPath, "MonoForAndroid", "avd_list.txt");
		}

		/// <summary>
		/// Returns null when the file is missing or cannot be read. Read errors are logged rather
		/// than thrown, so emulator creation goes on with an empty list.
		/// </summary>
		string GetOurAvdList ()
		{
			string path = GetAvdListLocation ();

			if (!File.Exists (path))
				return null;

			try {
				return File.ReadAllText (path);
			} catch (Exception ex) {
				Log.Exception ("Failed to read Android Emulator list from '{0}'", ex, path);
				Log.Info ("Please ensure this file exists and try again");
				return null;
			}
		}

		/// <summary>
		/// Adds the name once, using an ordinal comparison, then rewrites the whole file as a
		/// comma-joined list. For example, ["A"] plus "B" is written as "A,B". Write failures are
		/// only logged.
		/// </summary>
		void SaveAvdList (List <string> avdList, string avdName)
		{
			if (!avdList.Contains (avdName, StringComparer.Ordinal))
				avdList.Add (avdName);

			string path = GetAvdListLocation ();
			string dir = Path.GetDirectoryName (path);
			try {
				if (!Directory.Exists (dir))
					Directory.CreateDirectory (dir);
				File.WriteAllText (path, String.Join (",", avdList.ToArray ()));
			} catch (Exception ex) {
				Log.Exception ("Failed to save Android Emulator list to '{0}'", ex, path);
			}
		}

		/// <summary>
		/// Adapter handed to the SDK installer for environment queries, downloads, sizes and
		/// logging. Its constructor also makes itself the global Logger adapter, so library log
		/// output is routed to this installer's Log.
		/// </summary>
		private class SDKInstallerHelpers : IHelpers, ILogAdapter {

			AndroidSoftwareItem owner;

			public bool Is64BitOS {
				get;
				private set;
			}

			public string HomeDirectory
			{
				get { return Utilities.HomeDirectory; }
			}

			public string UserName
			{
				get { return Utilities.UserName; }
			}

			public bool IsCaseSensitiveFileSystem {
				get;
				internal set;
			}

			/// <summary>
			/// The network is always reported as available, so the SDK installer never skips online
			/// steps on account of this adapter.
			/// </summary>
			public bool IsNetworkAvailable {
				get {
					return true;
				}
			}

			public SDKInstallerHelpers (AndroidSoftwareItem owner)
			{
				if (owner == null)
					throw new ArgumentNullException ("owner");

				this.owner = owner;
				Logger.LogAdapter = this;
				Is64BitOS = Utilities.OSInformation.Is64Bit;
			}

			public void Debug (string format, params object[] args)
			{
				Log.Debug (format, args);
			}

			public void Debug (string format, Exception ex, params object[] args)
			{
				Log.Debug (format, ex, args);
			}

			public void Error (string format, params object[] args)
			{
				Log.Error (format, args);
			}

			public void Exception (string format, Exception ex, params object[] args)
			{
				Log.Exception (format, ex, args);
			}

			public void Info (string format, params object[] args)
			{
				Log.Info (format, args);
			}

			public void Warning (string format, params object[] args)
			{
				Log.Warning (format, args);
			}

			/// <summary>
			/// Only a Failure status is forwarded, as InstallationStatus.Failed. Every other status
			/// is ignored.
			/// </summary>
			public void SetOperationStatus (OperationStatus status)
			{
				var state = InstallationStatus.InvalidStatus;

				if (status == OperationStatus.Failure)
					state = InstallationStatus.Failed;

				if (state == InstallationStatus.InvalidStatus)
					return;

				Utilities.LogStatus (state);
			}

			public bool IsSpecialFile (string filePath)
			{
				return Utilities.IsSpecialFile (filePath);
			}

			public void CopySpecialFile (string source, string target)
			{
				Utilities.CopySpecialFile (source, target);
			}

			public ulong GetUrlContentLength (Uri url)
			{
				return DownloadService.Instance.GetDownloadSize (url);
			}

			public string Unzip (string baseDirectory, string archivePath, string fileOwnerName = null)
			{
				return Utilities.Unzip (baseDirectory, archivePath, fileOwnerName);
			}

			InstallationSizes sizes;
			bool sizesChecked;

			/// <summary>
			/// Loads the installation size table on the first call only. It returns the installed
			/// size listed for the URL, or 0 when the table is missing, empty or has no entry for
			/// that URL.
			/// </summary>
			public ulong GetAndroidComponentOnDiskSize (Uri url)
			{
				if (sizesChecked) {
					if (sizes == null || !sizes.HasComponents)
						return 0;
				}

				if (!sizesChecked){
					sizes = Utilities.GetInstallationSizes ();
					sizesChecked = true;
					if (sizes == null || !sizes.HasComponents)
						return 0;
				}

				long downloadSize, installedSize;
				if (sizes.GetSizes (url.ToString (), out downloadSize, out installedSize))
					return (ulong)installedSize;

				return 0;
			}

			/// <summary>
			/// Copies the response to the output in 8 KB chunks until Read returns zero or less.
			/// </summary>
			static void DoDownload (long totalBytes, Stream responseStream, Stream outputStream, object state)
			{
				var buf = new byte [8192];
				int bufSize = buf.Length;
				int nread = 0;
				while (true) {
					nread = responseStream.Read (buf, 0, bufSize);

					if (nread <= 0)
						break;

					outputStream.Write (buf, 0, nread);
				}
			}

			/// <summary>
			/// file: URLs are read directly from disk. Other URLs are fetched by the download
			/// service into a file that is then read. On failure it waits one second and retries,
			/// so retries = 3 allows four attempts in all before the last exception is thrown
			/// again.
			/// </summary>
			public bool DownloadToString (Uri url, out string output, int retries)
			{
				output = null;
				try {
					if (String.Compare ("file", url.Scheme, StringComparison.OrdinalIgnoreCase) == 0) {
						output = File.ReadAllText (url.LocalPath);
						return true;
					}

					var fileInfo = DownloadService.Instance.DownloadFile(url, null);
					var tempFilePath = fileInfo.FullName;
					output = File.ReadAllText(tempFilePath);
					return true;
				} catch (Exception ex) {
					if (retries > 0) {
						Log.Exception($"Download of {url} failed. Remaining retries : {retries - 1}", ex, url);
						System.Threading.Thread.Sleep(1000);
						return DownloadToString (url, out output, retries - 1);
					} else {
						Log.Exception($"Download of {url} failed. Please check your internet connection.", ex, url);
						throw ex;
					}
				}
			}

			/// <summary>
			/// Uses three retries, so a caller gets up to four download attempts.
			/// </summary>
			public bool DownloadToString (Uri url, out string output)
			{
				return DownloadToString (url, out output, 3);
			}

			public string GetRegistryKeyValue (string subKeyPath, string keyName, bool check64Node)
			{
				return String.Empty;
			}

			public string GetString (string s)
			{
				return GettextHelper.GetString (s);
			}

			public string GetPluralString (string s, string p, int n)
			{
				return GettextHelper.GetPluralString (s, p, n);
			}

			/// <summary>
			/// Any call throws NotSupportedException, so URL existence checks are not available
			/// through this adapter.
			/// </summary>
			public bool URLExists (Uri url)
			{
				throw new NotSupportedException ();
			}

			/// <summary>
			/// GetProperty returns the supplied default and SetProperty stores nothing, so no
			/// property persists through this adapter.
			/// </summary>
			public string GetProperty (string key, string defaultValue = "")
			{
				return defaultValue;
			}

			public void SetProperty (string key, string value)
			{
			}
		}
	}
}
