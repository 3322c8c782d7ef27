/*
 * Builds an in-memory description of one installable component from a single manifest XML element.
 * The constructor reads a few attributes, then sends each child element by name to a handler that
 * fills one or more properties. Child elements with no handler are kept as text and exposed
 * through dynamic member access. The AdditionalDownloads handler reuses the Url handler, and a
 * flag set only during that call decides which fields a Url fills. Once all children are read, a
 * File value clears Url. FileExtension and IsExternal are worked out on first read and cached.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml;
using System.IO;

using Xamarin.Installer.AndroidSDK;
using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer {
	public sealed class UpdateInfo : DynamicObject
	{
	        /// <summary>
	        /// Keys are matched ignoring case, so ".MSI" finds the ".msi" entry. IsExternal treats
	        /// any extension missing from this table as external.
	        /// </summary>
	        Dictionary<string, bool> internallyHandledExtensions = new Dictionary<string, bool> (StringComparer.OrdinalIgnoreCase) {
	                { ".msi", true },
	                { ".zip", true }
	        };

		public uint ManifestIndex {get; private set;}
		public XmlElement UpdateElement {get; private set;}
		public string Name { get; private set; }
		public string Version { get; private set; }
		public string VersionTag { get; private set; }
		public string GenericName { get; private set; }
		/// <summary>
		/// File is the only property here that callers outside the class can set. FileExtension and
		/// IsExternal keep the values they cached on first read.
		/// </summary>
		public string File {get; set;}
		public string Url { get; private set; }
		public string Url32Bit { get; private set; }
		public string Url64Bit { get; private set; }
		public List<AdditionalUrl> AdditionalUrls { get; private set; }
		public bool IsSelectable { get; private set; }
		public bool IsLongRunning { get; private set; }
	        public bool IsXamarin { get; private set; }
		public IList<string> DependsOn { get; private set; }
		public bool NeedsAdminRights { get; private set;}
		public Guid MsiUpgradeCode { get; private set; }
		public string MsiProductName { get; private set; }
	        public List<AvdInfo> AVDs { get; private set; }
		public AndroidNdkInfo NDK { get; private set; }
	        public AndroidSystemImageOptions SystemImageOptions { get; private set; }
		public IList <UpdateSelectionOption> SelectionOptions { get; private set; }
		public IList<string> DisablesSoftwareItems { get; private set; }
	        public IList<XmlNode> ManualInstructionsRoot { get; private set; }
		public bool IsAppleJava { get; private set; }
		public string UpdateVersion { get; private set; }
		public string Note { get; private set; }

		/// <summary>
		/// True only when there is no File but there is a Url. When the manifest gives File
		/// "setup.msi", the constructor has already nulled Url, so this is false.
		/// </summary>
		public bool NeedsDownload => String.IsNullOrEmpty (File) && !String.IsNullOrEmpty (Url);

	        /// <summary>
	        /// Stays null until the first child element with no handler arrives, which is why
	        /// HasExtraElements and TryGetMember test for null.
	        /// </summary>
	        Dictionary<string, object> extraElements;
	        public Dictionary<string, object> ExtraElements => extraElements;

	        public bool HasExtraElements => extraElements != null && extraElements.Count > 0;

	        public VersionMatcher IncompatibleVersions { get; private set; }

		public bool RequiresXcode { get; private set; }
		public string RequiredXcodeVersion { get; private set; }
	        /// <summary>
	        /// Defaults to true, which matches the constructor's fallback when the attribute can't
	        /// be read.
	        /// </summary>
	        public bool SelectedByDefault { get; private set; } = true;

	        /// <summary>
	        /// -1 marks a manifest entry without a UIOrder attribute. The constructor sets that
	        /// same value explicitly.
	        /// </summary>
	        public int UIOrder { get; private set; } = -1;

		/// <summary>
		/// Built per instance in the constructor because every handler is an instance method that
		/// writes this object's properties.
		/// </summary>
		Dictionary<string, Action<XmlElement>> elementHandlers;

		public UpdateInfo (XmlElement element, uint index)
		{
			if (element == null)
				throw new ArgumentNullException(nameof(element));

			// Each attribute falls back to a fixed default when GetAttributeValue returns false.
			// Selectable, Long and IsXamarin fall back to false, and SelectedByDefault falls back
			// to true.
			bool value;
			if (element.GetAttributeValue ("Selectable", out value))
				IsSelectable = value;
			else
				IsSelectable = false;

			if (element.GetAttributeValue ("SelectedByDefault", out value))
				SelectedByDefault = value;
			else
				SelectedByDefault = true;

			if (element.GetAttributeValue ("Long", out value))
				IsLongRunning = value;
			else
				IsLongRunning = false;

			if (element.GetAttributeValue ("IsXamarin", out value))
				IsXamarin = value;
			else
				IsXamarin = false;

			int intOrder;
			if (element.GetAttributeValue ("UIOrder", out intOrder))
				UIOrder = intOrder;
			else
				UIOrder = -1;

			// Element names match ignoring case. SystemImageABIs and SystemImageTags share one
			// handler, which branches again on the element's LocalName.
			elementHandlers = new Dictionary<string, Action<XmlElement>> (StringComparer.OrdinalIgnoreCase) {
				{ "Name",                   HandleNameElement},
				{ "Version",                HandleVersionElement},
				{ "VersionTag",             HandleVersionTagElement},
				{ "Url",                    HandleUrlElement},
				{ "AdditionalDownloads",    HandleAdditionalDownloadsElement},
				{ "RequiresAdminRights",    HandleRequiresAdminRightsElement},
				{ "MsiProductName",         HandleMsiProductNameElement},
				{ "MsiUpgradeCode",         HandleMsiUpgradeCodeElement},
				{ "GenericName",            HandleGenericNameElement},
				{ "File",                   HandleFileElement},
				{ "AVD",                    HandleAvdElement},
				{ "IncompatibleVersions",   HandleIncompatibleVersionsElement},
				{ "NDK",                    HandleNDKComponent},
				{ "SystemImageABIs",        HandleSystemImageOptions},
				{ "SystemImageTags",        HandleSystemImageOptions},
				{ "DependsOn",              HandleDependsOnElement},
				{ "RequiresXcode",          HandleRequiresXcodeElement},
				{ "RequiredXcodeVersion",   HandleRequiredXcodeVersionElement},
				{ "Disables",               HandleDisablesElement},
				{ "SelectionOptions",       HandleSelectionOptionsElement},
				{ "ManualInstructions",     HandleManualInstructionsElement},
				{ "IsAppleJava",            HandleIsAppleJavaElement},
				{ "UpdateVersion",          HandleUpdateVersionElement},
				{ "Note",                   HandleNoteElement},
	                };

			// Both values are stored before any child is handled.
			ManifestIndex = index;
			UpdateElement = element;

			// Only element children are handled; text and comment nodes are skipped. Children are
			// read in document order. A repeated scalar element such as Version keeps the last
			// value, while AVD, ManualInstructions and unknown elements accumulate.
			foreach (var child in element.ChildNodes) {
				XmlElement el = child as XmlElement;
				if (el == null)
					continue;
				InvokeElementHandler (el);
			}

			// This runs after every child is read, so whether File comes before or after Url in
			// the XML makes no difference: a File always wins over Url.
			if (!String.IsNullOrEmpty (File))
				Url = null;
		}

		/// <summary>
		/// The lookup uses the qualified Name, so a prefixed element name would not match a table
		/// entry and would fall through to HandleUnknownElement.
		/// </summary>
		void InvokeElementHandler (XmlElement e)
		{
			Action<XmlElement> handler;
			if (!elementHandlers.TryGetValue (e.Name, out handler) || handler == null)
				handler = HandleUnknownElement;

			handler (e);
		}

		IList<string> ReadCommaSeparatedList (XmlElement element, bool readOnly = true)
		{
			if (element == null)
				throw new ArgumentNullException (nameof(element));

			return Utilities.ReadCommaSeparatedList (element.InnerText, readOnly);
		}

		void HandleNoteElement (XmlElement element)
		{
			Note = element.InnerText.Trim ();
		}

		void HandleUpdateVersionElement (XmlElement element)
		{
			UpdateVersion = element.InnerText.Trim ();
		}

		void HandleIsAppleJavaElement (XmlElement element)
		{
			IsAppleJava = ParseBooleanElement (element.InnerText);
		}

		/// <summary>
		/// Each ManualInstructions element adds a deep clone, so the list holds copies that don't
		/// change with the source document.
		/// </summary>
		void HandleManualInstructionsElement (XmlElement element)
		{
			if (ManualInstructionsRoot == null)
				ManualInstructionsRoot = new List<XmlNode> ();
			ManualInstructionsRoot.Add (element.CloneNode (true));
		}

		/// <summary>
		/// Only child elements named exactly "Option" (case-sensitive) count. A missing Id or Name
		/// throws, which aborts the whole constructor. A missing or unreadable Selected attribute
		/// means selected.
		/// </summary>
		void HandleSelectionOptionsElement (XmlElement element)
		{
			List<UpdateSelectionOption> optionsList = new List<UpdateSelectionOption> ();

			foreach (var cnode in element.ChildNodes) {
				XmlElement opt = cnode as XmlElement;
				if (opt == null || String.Compare ("Option", opt.Name, StringComparison.Ordinal) != 0)
					continue;

				string id;
				if (!opt.GetAttributeValue ("Id", out id))
					throw new InvalidOperationException ("Missing attribute 'Id' from selection option");

				string name;
				if (!opt.GetAttributeValue ("Name", out name))
					throw new InvalidOperationException ("Missing attribute 'Name' from selection option");

				bool selected;
				if (!opt.GetAttributeValue ("Selected", out selected))
					selected = true;

				optionsList.Add (new UpdateSelectionOption (id, name) {
					Selected = selected
				});
			}

			// An element with no Option children leaves SelectionOptions unchanged, so it stays
			// null or keeps a list set by an earlier SelectionOptions element.
			if (optionsList.Count == 0)
				return;

			SelectionOptions = optionsList;
		}

		void HandleDisablesElement (XmlElement element)
		{
			DisablesSoftwareItems = ReadCommaSeparatedList (element);
		}

		/// <summary>
		/// Stores the element's InnerText under its name. Because the dictionary ignores case,
		/// "Foo" and "foo" share one entry.
		/// </summary>
		void HandleUnknownElement (XmlElement element)
		{
			if (extraElements == null)
				extraElements = new Dictionary <string, object> (StringComparer.OrdinalIgnoreCase);
			string value = element.InnerText;
			string key = element.Name;

			// Values are joined with no separator, so <Foo>a</Foo> followed by <Foo>b</Foo> yields
			// "ab".
			if (extraElements.ContainsKey (key)) {
				extraElements [key] = extraElements [key] + value; // Handle multiple XML elements with same name and different content
				return;
			}

			extraElements [key] = value;
		}

		void HandleDependsOnElement (XmlElement element)
		{
			DependsOn = ReadCommaSeparatedList (element);
		}

		/// <summary>
		/// Reuses the existing matcher, so several IncompatibleVersions elements add their
		/// operations to the same object.
		/// </summary>
		void HandleIncompatibleVersionsElement (XmlElement element)
		{
			VersionMatcher matcher = IncompatibleVersions ?? new VersionMatcher ();
			foreach (XmlNode node in element.ChildNodes) {
				XmlElement el = node as XmlElement;
				if (el == null)
					continue;

				System.Version v;
				string t = el.InnerText.Trim ();
				// Text that System.Version can't parse is logged and skipped. For example, "1.2.3"
				// is accepted and "abc" is dropped.
				if (!System.Version.TryParse (t, out v)) {
					Log.Error ("Failed to parse text '{0}' as version", el.InnerText);
					continue;
				}

				// Operator names here match case-sensitively, unlike the handler table. Any other
				// name is logged and ignored.
				switch (el.Name) {
					case "lt":
						matcher.LessThan (v);
						break;

					case "le":
						matcher.LessOrEqual (v);
						break;

					case "eq":
						matcher.Equal (v);
						break;

					case "ge":
						matcher.GreaterOrEqual (v);
						break;

					case "gt":
						matcher.Greater (v);
						break;

					case "not":
						matcher.Not (v);
						break;

					default:
						Log.Error ("Invalid version comparison operator '{0}'", el.Name);
						break;
				}
			}

			// A new matcher is kept only if it received at least one operation. When
			// IncompatibleVersions already existed, it was the object changed above, so nothing
			// needs assigning.
			if (matcher.HasOperations && IncompatibleVersions == null)
				IncompatibleVersions =  matcher;

		}

		/// <summary>
		/// Each NDK element replaces any earlier NDK. The three URLs are picked by XPath: a Url
		/// with no architecture attribute, with "32", or with "64".
		/// </summary>
		void HandleNDKComponent (XmlElement element)
		{
			var ndk = new AndroidNdkInfo ();
			ndk.Version = element.GetChildValue ("Version");
			ndk.Url = element.SelectSingleElementValue ("./Url[not(@architecture)]");
			ndk.Url32Bit = element.SelectSingleElementValue ("./Url[@architecture='32']");
			ndk.Url64Bit = element.SelectSingleElementValue ("./Url[@architecture='64']");
			ndk.TargetDir = element.GetChildValue ("TargetDir");

			// VersionTag ends up as an empty string, never null, whether or not the child exists.
			if (element.GetChildValue ("VersionTag", out string versionTag))
				ndk.VersionTag = versionTag ?? String.Empty;
			else
				ndk.VersionTag = String.Empty;

			NDK = ndk;
		}

		/// <summary>
		/// Trims the value and parses it into the enum ignoring case. An empty or unknown value
		/// throws InvalidOperationException with the element name in the message, which aborts
		/// construction.
		/// </summary>
		T ParseAVDEnum<T> (string value, string elementName) where T: struct
		{
		        value = value.SafeTrim ();
			if (!String.IsNullOrEmpty (value) && Enum.TryParse<T> (value, true, out T enumValue))
				return enumValue;
			throw new InvalidOperationException ($"Unknown AVD {elementName} '{value}' in the manifest");
		}

		/// <summary>
		/// One options object is shared by the SystemImageTags and SystemImageABIs elements and is
		/// created by whichever of them comes first.
		/// </summary>
		void HandleSystemImageOptions (XmlElement element)
		{
			if (SystemImageOptions == null)
				SystemImageOptions = new AndroidSystemImageOptions ();

			// SystemImageTags is matched by exact LocalName, while SystemImageABIs is matched
			// ignoring case. Any other name reaching this method throws below.
			if (element.GetAttributeValue ("downloadAll", out bool downloadAll)) {
				if (element.LocalName == "SystemImageTags")
					SystemImageOptions.DownloadAllTags = downloadAll;
				else if (String.Equals (element.LocalName, "SystemImageABIs", StringComparison.OrdinalIgnoreCase))
					SystemImageOptions.DownloadAllABIs = downloadAll;
			}

			IList<string> str;
			if (element.LocalName == "SystemImageTags") {
				// If the list reader returns null, the tags become the single entry "default".
				str = Utilities.ReadCommaSeparatedList (element.InnerText.SafeTrim (), readOnly: true) ?? new List<string> { "default" };
				SystemImageOptions.Tags = str;
			} else if (String.Equals (element.LocalName, "SystemImageABIs", StringComparison.OrdinalIgnoreCase)) {
				// Each ABI name is trimmed and parsed, so one unknown name throws. A null list
				// leaves any earlier ABIs in place.
				str = Utilities.ReadCommaSeparatedList (element.InnerText.SafeTrim (), readOnly: false);
				if (str != null)
					SystemImageOptions.ABIs = str.Select (aname => ParseAVDEnum<AndroidSystemImageAbi> (aname.SafeTrim (), element.Name)).ToList ();
			} else {
				throw new InvalidOperationException ($"Unsupported system image option tag '{element.Name}'");
			}
		}

		/// <summary>
		/// Each AVD element appends a new AvdInfo. Optional children set a field only when
		/// GetChildValue reports success, otherwise the AvdInfo default stays.
		/// </summary>
		void HandleAvdElement (XmlElement element)
		{
			var avd = new AvdInfo ();

			avd.Name = element.GetChildValue ("Name");
			avd.SkinName = element.GetChildValue ("SkinName");

			uint u32;
			bool b;
			if (element.GetChildValue ("SkinDynamic", out b))
				avd.SkinDynamic = b;

			string s;
			if (element.GetChildValue ("BasePlatform", out s))
				avd.BasePlatform = s;

			if (element.GetChildValue ("SdCardSize", out u32))
				avd.SdCardSize = u32;

			if (element.GetChildValue ("RamSize", out u32))
				avd.RamSize = u32;

			if (element.GetChildValue ("LcdDensity", out u32))
				avd.LcdDensity = u32;

			if (element.GetChildValue ("Accelerometer", out b))
				avd.Accelerometer = b;

			if (element.GetChildValue ("AudioOutput", out b))
				avd.AudioOutput = b;

			if (element.GetChildValue ("AudioInput", out b))
				avd.AudioInput = b;

			// The camera text must name an AVDCameraType member; otherwise ParseAVDEnum throws.
			if (element.GetChildValue ("CameraBack", out s))
				avd.CameraBack = ParseAVDEnum<AVDCameraType> (s, "CameraBack");

			// Prefer CameraFront, use Camera as a fallback for back-compat.
			if (element.GetChildValue ("CameraFront", out s) || element.GetChildValue ("Camera", out s))
				avd.CameraFront = ParseAVDEnum<AVDCameraType> (s, "CameraFront/Camera");

			if (element.GetChildValue ("Battery", out b))
				avd.Battery = b;

			if (element.GetChildValue ("TouchScreen", out b))
				avd.TouchScreen = b;

			if (element.GetChildValue ("Gps", out b))
				avd.Gps = b;

			if (element.GetChildValue ("GsmModem", out b))
				avd.GsmModem = b;

			if (element.GetChildValue ("HeapSize", out u32))
				avd.HeapSize = u32;

			if (element.GetChildValue ("KeyboardLid", out b))
				avd.KeyboardLid = b;

			if (element.GetChildValue ("Keyboard", out b))
				avd.Keyboard = b;

			if (element.GetChildValue ("MainKeys", out b))
				avd.MainKeys = b;

			// We don't want whatever default AVD value might be so we use the same value
			// that's currently defined in startup.config
			if (element.GetChildValue ("GPU", out b))
				avd.GPUEnabled = true;

			if (element.GetChildValue ("OrientationSensor", out b))
				avd.OrientationSensor = true;

			if (element.GetChildValue ("ProximitySensor", out b))
				avd.ProximitySensor = true;

			if (element.GetChildValue ("TrackBall", out b))
				avd.TrackBall = true;

			if (element.GetChildValue ("DPad", out b))
				avd.DPad = b;

			// Duplicate tags are removed while keeping first-seen order. The comparison is the
			// default case-sensitive one, so "Google" and "google" both stay.
			if (element.GetChildValue ("SystemImageKinds", out s)) {
				IList<string> str = Utilities.ReadCommaSeparatedList (s.SafeTrim (), false);
				if (str != null)
					avd.Tags = str.Distinct ().ToList ();
			}

			// After this step Tags is never null or empty; the fallback is the single tag
			// "default".
			if (avd.Tags == null || avd.Tags.Count == 0)
				avd.Tags = new List<string> {"default"};

			if (element.GetChildValue ("DataPartitionSize", out u32))
				avd.DataPartitionSize = u32;

			// ABI names are parsed and deduplicated in order, so "x86,x86" yields one entry.
			if (element.GetChildValue ("ABIs", out s)) {
				IList<string> abiNames = Utilities.ReadCommaSeparatedList (s.SafeTrim (), false);
				List<AndroidSystemImageAbi> abis = null;
				if (abiNames != null) {
					abis = new List<AndroidSystemImageAbi> ();
					foreach (string abiName in abiNames) {
						AndroidSystemImageAbi abi = ParseAVDEnum<AndroidSystemImageAbi> (abiName, "ABIs");
						if (!abis.Contains (abi))
							abis.Add (abi);
					}

					// A list that came back non-null but empty gets the enum's default value as
					// its one entry.
					if (abis.Count == 0)
						abis.Add (default (AndroidSystemImageAbi));
				}
				// When the list reader returned null, ABIs is set to null rather than left
				// unchanged.
				avd.ABIs = abis;
			}

			// An empty CPUModel and a CPUCores value of 0 are ignored, leaving the AvdInfo
			// defaults.
			if (element.GetChildValue ("CPUModel", out s) && !String.IsNullOrEmpty (s))
				avd.CPUModel = s;

			if (element.GetChildValue ("CPUCores", out u32) && u32 >= 1)
				avd.CPUCores = u32;

			if (AVDs == null)
				AVDs = new List <AvdInfo> ();
			AVDs.Add (avd);
		}

		void HandleVersionTagElement (XmlElement element)
		{
			VersionTag = element.InnerText.Trim ();
		}

		void HandleMsiProductNameElement (XmlElement element)
		{
			MsiProductName = element.InnerText.Trim ();
		}

		/// <summary>
		/// Blank text gives Guid.Empty. Non-blank text that isn't a GUID makes Guid.Parse throw
		/// FormatException, which aborts construction.
		/// </summary>
		void HandleMsiUpgradeCodeElement (XmlElement element)
		{
			string value = element.InnerText.Trim ();
			if (!String.IsNullOrEmpty (value)) {
				MsiUpgradeCode = Guid.Parse (value);
			} else {
				MsiUpgradeCode = Guid.Empty;
			}
		}

		void HandleVersionElement (XmlElement element)
		{
			Version = element.InnerText.Trim ();
		}

		void HandleGenericNameElement (XmlElement element)
		{
			GenericName = element.InnerText.Trim ();
		}

		/// <summary>
		/// Trims the text and parses it as a boolean; null, blank or unparseable text gives false.
		/// For example, " TRUE " gives true and "yes" gives false.
		/// </summary>
		bool ParseBooleanElement (string v)
		{
			string val = (v ?? String.Empty).Trim ();
			bool ret;
			if (!String.IsNullOrEmpty (val)) {
			        if (!bool.TryParse (val.ToLowerInvariant (), out ret))
					return false;
			} else
			        ret = false;

			return ret;
		}

		void HandleRequiresAdminRightsElement (XmlElement element)
		{
			NeedsAdminRights = ParseBooleanElement (element.InnerText);
		}

		void HandleRequiresXcodeElement (XmlElement element)
		{
			RequiresXcode = ParseBooleanElement (element.InnerText);
		}

		void HandleRequiredXcodeVersionElement (XmlElement element)
		{
			RequiredXcodeVersion = element.InnerText;
		}

		/// <summary>
		/// Outside AdditionalDownloads, architecture 32 fills Url32Bit and 64 fills Url64Bit. Any
		/// other integer, or a missing or unreadable attribute, fills Url. Repeats overwrite
		/// earlier values.
		/// </summary>
		void HandleUrlElement (XmlElement element)
		{
			string url = element.InnerText.Trim ();

			if (!insideAdditionalDownloads) {
				if (element.GetAttributeValue ("architecture", out int arch)) {
					switch (arch) {
						case 32:
							Url32Bit = url;
							break;

						case 64:
							Url64Bit = url;
							break;

						default:
							Url = url;
							break;
					}
				} else
					Url = url;
				return;
			}

			// Inside AdditionalDownloads each Url becomes an AdditionalUrl entry. The quiet flag
			// defaults to false.
			if (!element.GetAttributeValue ("quiet", out bool quiet))
				quiet = false;

			if (AdditionalUrls == null)
				AdditionalUrls = new List <AdditionalUrl> ();

			Dictionary <string, string> data = null;
			string id = null;
			string description = null;

			// Attributes are sorted out as follows: quiet is left out of Data, description and id
			// go to their own fields, and every other attribute (architecture too) goes into Data.
			// Data stays null when the element has no attributes.
			if (element.HasAttributes) {
				data = new Dictionary <string, string> (StringComparer.OrdinalIgnoreCase);
				foreach (XmlAttribute attr in element.Attributes) {
					if (attr == null || data.ContainsKey (attr.Name) || String.Compare ("quiet", attr.Name, StringComparison.OrdinalIgnoreCase) == 0)
						continue;

					if (String.Compare ("description", attr.Name, StringComparison.OrdinalIgnoreCase) == 0)
						description = attr.Value;
					else if (String.Compare ("id", attr.Name, StringComparison.OrdinalIgnoreCase) == 0)
						id = attr.Value;
					else
						data [attr.Name] = attr.Value;
				}
			}

			AdditionalUrls.Add (new AdditionalUrl {
				Id = id,
				Description = description,
				Url = url,
				Quiet = quiet,
				Data = data
			});
		}

		/// <summary>
		/// The flag makes HandleUrlElement take the additional-download path for each child. The
		/// finally block clears it even if a handler throws, so later top-level Url elements fill
		/// the main fields. Only direct children named exactly "Url" are selected.
		/// </summary>
		void HandleAdditionalDownloadsElement (XmlElement element)
		{
			insideAdditionalDownloads = true;
			try {
				XmlNodeList nodes = element.SelectNodes ("./Url");
				if (nodes == null || nodes.Count == 0)
					return;

				foreach (XmlNode node in nodes) {
					XmlElement el = node as XmlElement;
					if (el == null)
						continue;

					InvokeElementHandler (el);
				}
			} finally {
				insideAdditionalDownloads = false;
			}
		}

		void HandleFileElement (XmlElement element)
		{
			File = element.InnerText.Trim ();
		}

		/// <summary>
		/// A blank Name becomes "Unnamed", but Name stays null when no Name element exists.
		/// </summary>
		void HandleNameElement (XmlElement element)
		{
			Name = element.InnerText.Trim ();
			if (String.IsNullOrEmpty (Name))
				Name = "Unnamed";
		}

	        string extension;
		/// <summary>
		/// Path.GetExtension keeps the dot, so "setup.msi" gives ".msi". An empty result is stored
		/// as null, so the extension is recomputed on the next read.
		/// </summary>
		public string FileExtension {
			get {
				if (extension == null && !String.IsNullOrEmpty (File)) {
					extension = Path.GetExtension (File);
					if (String.IsNullOrEmpty (extension))
						extension = null;
				}

				return extension;
			}
		}

	        bool? external;
		/// <summary>
		/// Computed once and cached. Without a file extension, it takes the Url text from the last
		/// '.' onward; for example, a Url ending in "pkg.zip" yields ".zip", which is internal, so
		/// the result is false.
		/// </summary>
		public bool IsExternal {
			get {
				if (!external.HasValue) {
					string ext = FileExtension;
					bool internallyHandled;

					if (String.IsNullOrEmpty (ext) && !String.IsNullOrEmpty (Url)) {
						int dotIndex = Url.LastIndexOf ('.');
						if (dotIndex >= 0)
							ext = Url.Substring (dotIndex);
					}

					// No extension at all, or one missing from the table, counts as external. Only
					// table entries whose value is true count as internal.
					if (String.IsNullOrEmpty (ext))
						external = true;
					else if (internallyHandledExtensions.TryGetValue (ext, out internallyHandled))
						external = !internallyHandled;
					else
						external = true;
				}

				return external.Value;
			}
		}

		/// <summary>
		/// Set only while HandleAdditionalDownloadsElement runs. HandleUrlElement reads it to pick
		/// between the main URL fields and AdditionalUrls.
		/// </summary>
		bool insideAdditionalDownloads;

		/// <summary>
		/// Lets callers read unknown manifest elements as dynamic members, with names matched
		/// ignoring case. It always returns true, so an absent name gives null rather than a binder
		/// error; for example, info.Foo returns Foo's joined text or null.
		/// </summary>
		public override bool TryGetMember (GetMemberBinder binder, out object result)
		{
			if (binder == null)
				throw new ArgumentNullException(nameof(binder));

			result = null;
			if (extraElements == null || extraElements.Count == 0)
				return true;

			if (!extraElements.TryGetValue (binder.Name, out result))
				result = null;

			return true;
		}

	} // class UpdateInfo
} // namespace Xamarin.Web.Installer
