/*
 * Builds the details panel for one installable item and, for the Android item, a list of
 * selectable dependency rows. The four-argument constructor stores the item and flags, then picks
 * one of the static per-product models by GenericName and fills in its size. AwakeFromNib hides
 * every section, shows the ones for that product, and fills and measures the text views from the
 * model. Each Android row's checkbox re-reads all rows, may select the parent item, and asks the
 * owner page to recompute totals and the install button. The models are static, so every
 * controller for the same product reuses and overwrites the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Foundation;
using AppKit;
using Xamarin.Web.Installer;
using Mono.Unix;
using CoreGraphics;
using static Xamarin.Web.Installer.Constants;
using Xamarin.Web.Installer.Installer;
using static Mono.Unix.Catalog;

namespace MacInstaller {
    [Register("ProductDetailsController")]
    public class ProductDetailsController : NSViewController {
        #region Constructors

        /// <summary>
        /// Used when the runtime wraps an existing native instance; SoftwareItem and model stay
        /// unset here.
        /// </summary>
        public ProductDetailsController (IntPtr handle) : base (handle)
        {
            Initialize ();
        }

        [Export("initWithCoder:")]
        public ProductDetailsController (NSCoder coder) : base (coder)
        {
            Initialize ();
        }

        /// <summary>
        /// Loads the "ProductDetails" nib from the main bundle; other members expect the
        /// four-argument constructor to have set SoftwareItem before the view loads.
        /// </summary>
        public ProductDetailsController (): base ("ProductDetails", NSBundle.MainBundle)
        {
            Initialize ();
        }

        #endregion
        
        /// <summary>
        /// The flags are stored before LoadModelFromSoftwareItem runs, because building the Android
        /// dependency models reads them at that point. AwakeFromNib later reads the model this call
        /// fills in.
        /// </summary>
        public ProductDetailsController(WizardPageProductSelectionController owner, ISoftwareItem si, bool shouldDisableDependencies, bool shouldCheckDependencies) : this()
        {
            Owner = owner;
            this.shouldDisableDependencies = shouldDisableDependencies;
            this.shouldCheckDependencies = shouldCheckDependencies;
            SoftwareItem = si;

            Initialize();

            LoadModelFromSoftwareItem();
        }

		/// <summary>
		/// Link targets placed into the licence disclaimer text built in the static constructor.
		/// </summary>
		static readonly string LICENSE_AGREEMENT_URL = FWLink.LicenseTerms;
		static readonly string THIRD_PARTY_NOTICES_URL = FWLink.ThirdPartyNotices;
		const float DEFAULT_DESCRIPTION_FONT_SIZE = 13f;
        const float LICENSE_FONT_SIZE = 8f;
		/// <summary>
		/// Grey used as the text colour for the additional-info and licence views.
		/// </summary>
		static NSColor DisabledColor = NSColor.FromRgb (169, 169, 169);

        /// <summary>
        /// Casts the loaded root view, so the nib's top view must be a ProductDetails or the cast
        /// throws.
        /// </summary>
        public ProductDetails View {
            get { return (ProductDetails)base.View; }
        }

        public ISoftwareItem SoftwareItem { get; private set; }

        public WizardPageProductSelectionController Owner { get; set; }

        /// <summary>
        /// Holds one controller per Android dependency row, in the sorted order of
        /// model.Dependencies; RefreshDependenciesUI walks this list.
        /// </summary>
        List<ProductDependencyItemController> productDependencyItemControllers = new List<ProductDependencyItemController> ();

        /// <summary>
        /// Shared across all controllers. LoadModelFromSoftwareItem writes SoftwareItem, Size and,
        /// for Android, Dependencies into these instances each time a controller is built.
        /// </summary>
        static ProductDetailsModel MONODEVELOP_PRODUCT = new ProductDetailsModel { IconFileName = "icon-app-vs" };
        static ProductDetailsModel WORKBOOKS_PRODUCT = new ProductDetailsModel { IconFileName = "icon-app-workbooks_and_inspector" };
        static ProductDetailsModel IOS_PRODUCT = new ProductDetailsModel { AdditionalInfo = new NSMutableAttributedString (GetString ("Requires Xcode")) };
        /// <summary>
        /// Assigns the same attributed-string object as the iOS model, so both products show one
        /// shared instance.
        /// </summary>
        static ProductDetailsModel MAC_PRODUCT = new ProductDetailsModel { AdditionalInfo = IOS_PRODUCT.AdditionalInfo };
        static ProductDetailsModel NETCORE_PRODUCT = new ProductDetailsModel ();
        /// <summary>
        /// Only the Android model has button text; AwakeFromNib shows the button only for XAndroid.
        /// </summary>
        static ProductDetailsModel ANDROID_PRODUCT = new ProductDetailsModel { ButtonText = GetString ("Android SDK Location…") };
        ProductDetailsModel model;

        bool shouldDisableDependencies;
        bool shouldCheckDependencies;

        /// <summary>
        /// Static, so handlers receive clicks from every controller instance; the clicking
        /// controller is passed as sender.
        /// </summary>
        public static event EventHandler OnAndroidLocationClicked;
        /// <summary>
        /// Set as a side effect when the ASDK dependency model reads its item. AwakeFromNib copies
        /// it to the button's enabled state.
        /// </summary>
        public bool ShouldEnableSDKLocationButton { get; set; }

        /// <summary>
        /// Runs once per process. Each description is a product name in medium-weight 13-point
        /// black, followed by a localized plain tail. The MonoDevelop additional info set here is
        /// replaced whenever LoadModelFromSoftwareItem handles that product.
        /// </summary>
        static ProductDetailsController ()
        {
            var FONT = NSFont.SystemFontOfSize (DEFAULT_DESCRIPTION_FONT_SIZE, NSFontWeight.Medium);

            ReformatVS4MDescription (FONT, DEFAULT_DESCRIPTION_FONT_SIZE);

            MONODEVELOP_PRODUCT.AdditionalInfo = new NSMutableAttributedString (GetString ("Some features require Xcode"));

			// The notices URL is formatted into the <url|text> marker in the localized string,
			// which is styled small and secondary before the next line converts it into the
			// licence attributed string.
			var disclaimer = string.Format (GetString ("Some software downloaded with Visual Studio is licensed separately as set out in <{0}|3rd Party Notices> or its accompanying license.  By continuing you also agree to those licenses."), THIRD_PARTY_NOTICES_URL).GetStyledString (NSColor.SecondaryLabelColor, NSFont.SystemFontOfSize (LICENSE_FONT_SIZE));

			MONODEVELOP_PRODUCT.License = disclaimer.GetAttributedStringWithHyperlinks ();


            WORKBOOKS_PRODUCT.Description = new NSMutableAttributedString ("Workbooks".GetStyledString (NSColor.Black, FONT));
            WORKBOOKS_PRODUCT.Description.Append (new NSAttributedString (GetString (" are live C# documents for experimenting, teaching, training and exploring\n\n")));
            WORKBOOKS_PRODUCT.Description.Append ("Inspector".GetStyledString (NSColor.Black, FONT));
            WORKBOOKS_PRODUCT.Description.Append (new NSAttributedString (GetString (" is a debugging and diagnostics aid for your apps")));

            IOS_PRODUCT.Description = new NSMutableAttributedString ("SDKs".GetStyledString (NSColor.Black, FONT));
            IOS_PRODUCT.Description.Append (new NSAttributedString (GetString (" for building iOS, tvOS, and watchOS apps with Xamarin")));

            MAC_PRODUCT.Description = new NSMutableAttributedString ("SDKs".GetStyledString (NSColor.Black, FONT));
            MAC_PRODUCT.Description.Append (new NSAttributedString (GetString (" for building \nmacOS apps with Xamarin")));

            ANDROID_PRODUCT.Description = new NSMutableAttributedString ("SDKs".GetStyledString (NSColor.Black, FONT));
            ANDROID_PRODUCT.Description.Append (new NSAttributedString (GetString (" for building Android, Android Wear, and Android TV apps with Xamarin")));

            NETCORE_PRODUCT.Description = new NSMutableAttributedString (".NET Core".GetStyledString (NSColor.Black, FONT));
            NETCORE_PRODUCT.Description.Append (new NSAttributedString (GetString (" is a high-performance, cross-platform .NET implementation")));
            // The required macOS version comes from DotnetCore20 and is inserted after the product
            // name.
            NETCORE_PRODUCT.AdditionalInfo = new NSMutableAttributedString (string.Format (GetString ("{0} requires macOS {1} or later"), ".NET Core 2", DotnetCore20.MinRequiredOSXVersionString));
        }

        /// <summary>
        /// Shows only the sections that fit the product: all are hidden first, then each case
        /// reveals its own. Reads both SoftwareItem and model, so it depends on the four-argument
        /// constructor having run first.
        /// </summary>
        public override void AwakeFromNib ()
        {
            base.AwakeFromNib ();

            DependenciesHeaderLabel.StringValue = GetString ("Dependencies");

            HideAllFields ();

            switch (SoftwareItem.GenericName) {
                case "MonoDevelop":
                case "VisualStudioMac":
                    IconContainer.Hidden = false;
                    DescriptionContainer.Hidden = false;
                    AdditionalInfoContainer.Hidden = false;
                    LicenseWarningContainer.Hidden = false;
                    SetAdditionalInfoFromModel ();

					// Line spacing 1.18 for the licence, the same value SetAdditionalInfoFromModel
					// uses.
					var paragraphStyle = new NSMutableParagraphStyle ();
					paragraphStyle.LineHeightMultiple = 1.18f;

                    LicenseWarning.DefaultParagraphStyle = paragraphStyle;
                    // Clearing the storage before appending keeps the text from doubling if this
                    // runs again. The paragraph style is then applied across the whole range so
                    // that it also covers the appended text, which carries its own attributes.
                    LicenseWarning.TextStorage.MutableString.SetString (new NSString (string.Empty));
                    LicenseWarning.TextStorage.Append (model.License);
                    LicenseWarning.TextStorage.AddAttribute (NSStringAttributeKey.ParagraphStyle, paragraphStyle, new NSRange (0, LicenseWarning.TextStorage.Length));
                    LicenseWarning.TextStorage.SetAlignment (NSTextAlignment.Justified, new NSRange (0, LicenseWarning.TextStorage.MutableString.Length));

                    // Copies the existing link attributes and changes only the foreground colour,
                    // so links stand out against the grey body text.
                    var textAttributes = new NSMutableDictionary (LicenseWarning.LinkTextAttributes);
                    textAttributes.SetValueForKey (NSColor.FromRgb (32, 188, 239), NSStringAttributeKey.ForegroundColor);
                    LicenseWarning.LinkTextAttributes = textAttributes;
                    LicenseWarning.TextColor = DisabledColor;
                    // Read-only but selectable, so the links stay clickable.
                    LicenseWarning.Editable = false;
                    LicenseWarning.Selectable = true;
                    UpdateHeightConstraintToFitContents(LicenseWarning, LicenseWarningHeight);
                    break;
                case "XInspector":
                    IconContainer.Hidden = false;
                    DescriptionContainer.Hidden = false;
                    DownloadSizeContainer.Hidden = false;
                    // Workbooks shows a download size but no additional info; model.Size is empty
                    // when nothing needs installing.
                    DownloadSize.StringValue = model.Size;
                    break;
                case "XIOS":
                case "XAMMAC":
                    DescriptionContainer.Hidden = false;
                    AdditionalInfoContainer.Hidden = false;
                    DownloadSizeContainer.Hidden = false;
                    SetAdditionalInfoFromModel ();
                    DownloadSize.StringValue = model.Size;
                    break;
                case "DotNetCore20":
                    DescriptionContainer.Hidden = false;
                    AdditionalInfoContainer.Hidden = false;
                    DownloadSizeContainer.Hidden = false;
                    SetAdditionalInfoFromModel ();
                    DownloadSize.StringValue = model.Size;
                    break;
                case "XAndroid":
                    DescriptionContainer.Hidden = false;
                    DependenciesContainer.Hidden = false;
                    ButtonContainer.Hidden = false;
                    DownloadSizeContainer.Hidden = false;
                    Button.Title = model.ButtonText;
                    // The size box is shown for Android, but its label is left blank here.
                    DownloadSize.StringValue = string.Empty;

                    // One row per dependency, added to the stack view in the model's sorted order.
                    foreach (var dependency in model.Dependencies) {
                        var pdic = new ProductDependencyItemController (dependency);
                        // On a checkbox change, every row is re-read from its software item in two
                        // passes. HAXM sorts ahead of ASDK and copies ASDK's user selection, so
                        // the second pass lets earlier rows see state read after them. The parent
                        // selection is then updated before the owner's totals and install button
                        // are recomputed.
                        pdic.OnChecked += (sender, e) => {
                            RefreshDependenciesUI ();
                            RefreshDependenciesUI ();
                            MarkParentItemSelectedBasedOnDeps ();
                            Owner.CalculateTotalToDownload ();
                            Owner.CalculateInstallButtonState ();
                        };
                        Dependencies.AddView (pdic.View, NSStackViewGravity.Bottom);
                        productDependencyItemControllers.Add (pdic);
                    }
                    // The stack view's constraints are updated once, after all rows have been
                    // added.
                    Dependencies.UpdateConstraintsForSubtreeIfNeeded ();
                    // ShouldEnableSDKLocationButton was already set while the ASDK model was built
                    // in the constructor. Disabled dependencies override it and also leave the
                    // click handler unattached.
                    Button.Enabled = ShouldEnableSDKLocationButton;
                    if (shouldDisableDependencies) {
                        Button.Enabled = false;
                    } else {
                        Button.Activated += (sender, e) => OnAndroidLocationClicked (this, e);
                    }
                    // Runs the same sync as a checkbox change once at load, so the parent and the
                    // owner totals match the initial row states.
                    MarkParentItemSelectedBasedOnDeps();
                    Owner.CalculateTotalToDownload ();
                    Owner.CalculateInstallButtonState ();
                    break;
            }

            // Runs for every product, including those whose icon container stays hidden.
            Icon.Image = model.IconFileName.GetImageResource ().GetNativeImage<NSImage> ();

			// The description uses a looser 1.38 line spacing, is centred, and cannot be selected;
			// the same clear-and-append pattern as the licence keeps it from duplicating.
			var descriptionParagraphStyle = new NSMutableParagraphStyle ();
			descriptionParagraphStyle.LineHeightMultiple = 1.38f;
			Description.DefaultParagraphStyle = descriptionParagraphStyle;
			Description.TextStorage.MutableString.SetString(new NSString(string.Empty));
            Description.TextStorage.Append (model.Description);
            Description.TextStorage.AddAttribute (NSStringAttributeKey.ParagraphStyle, descriptionParagraphStyle, new NSRange (0, Description.TextStorage.Length));
            Description.TextStorage.SetAlignment (NSTextAlignment.Center, new NSRange (0, Description.TextStorage.MutableString.Length));
            Description.Editable = false;
            Description.Selectable = false;
            UpdateHeightConstraintToFitContents (Description, DescriptionHeight);
        }

        /// <summary>
        /// Runs on every layout pass, so the font shrinking below is re-checked whenever the view
        /// lays out.
        /// </summary>
        public override void ViewWillLayout ()
        {
            base.ViewWillLayout ();
            ShrinkFieldsIfLicenseIsCut ();
        }
        #region Private Methods

        /// <summary>
        /// Rebuilds the shared MonoDevelop description in place. An explicit font takes precedence
        /// over fontSize; with no font, a medium-weight system font of fontSize is used. The static
        /// constructor and each panel's load use 13-point, and the shrink loop passes smaller sizes.
        /// </summary>
        static void ReformatVS4MDescription (NSFont font = null, float fontSize = DEFAULT_DESCRIPTION_FONT_SIZE)
        {
            var fnt = font ?? NSFont.SystemFontOfSize (fontSize, NSFontWeight.Medium);


            MONODEVELOP_PRODUCT.Description = new NSMutableAttributedString ("Visual Studio for Mac".GetStyledString (NSColor.Black, fnt));
            MONODEVELOP_PRODUCT.Description.Append (new NSAttributedString (GetString (" is a full featured IDE, natively designed \nfor the Mac")));
        }

        void Initialize ()
        {
        }

        /// <summary>
        /// Points model at the shared instance for the product and attaches the current item. A
        /// GenericName not listed here leaves model unset, and the size step at the end
        /// dereferences it.
        /// </summary>
        void LoadModelFromSoftwareItem ()
        {
            switch (SoftwareItem.GenericName) {
            case "MonoDevelop":
            case "VisualStudioMac":
                    // A panel shrunk before leaves the shared description small: each panel starts at full size.
                    ReformatVS4MDescription ();
                    model = MONODEVELOP_PRODUCT;
                    model.SoftwareItem = SoftwareItem;

                    // First throws InvalidOperationException if no XProfiler or MONO item is
                    // present in InstallationState.
                    var profiler = InstallationState.Instance.SoftwareItems.Values.First(item => item.GenericName == "XProfiler");
                    var mono = InstallationState.Instance.SoftwareItems.Values.First(item => item.GenericName == "MONO");

                    model.AdditionalInfo = new NSMutableAttributedString(string.Format(GetString("Includes game development with Unity and deployment \nwith Docker"), profiler.VersionFull ?? profiler.VersionShort, mono.VersionFull ?? mono.VersionShort));
                    break;
                case "XInspector":
                    model = WORKBOOKS_PRODUCT;
                    model.SoftwareItem = SoftwareItem;
                    break;
                case "XIOS":
                    model = IOS_PRODUCT;
                    model.SoftwareItem = SoftwareItem;
                    break;
                case "XAMMAC":
                    model = MAC_PRODUCT;
                    model.SoftwareItem = SoftwareItem;
                    break;
                case "XAndroid":
                    model = ANDROID_PRODUCT;
                    model.SoftwareItem = SoftwareItem;
                    // Dependencies are read here, before the view loads, so that the ASDK row has
                    // already set ShouldEnableSDKLocationButton by the time AwakeFromNib reads it.
                    model.ReadDependenciesFromSoftwareItem (shouldDisableDependencies, shouldCheckDependencies, this);
                    break;
                case "DotNetCore20":
                    model = NETCORE_PRODUCT;
                    model.SoftwareItem = SoftwareItem;
                    break;
            }

            // The size is empty unless the item needs installing and has a non-zero download size.
            // Example: NeedsInstall with DownloadSize 0 gives "", and an installed item gives ""
            // whatever its size.
            if (SoftwareItem.NeedsInstall) {
                var downloadSize = SoftwareItem.DownloadSize;
                if (downloadSize == 0) {
                    model.Size = "";
                } else {
                    model.Size = Utilities.FormatSize (downloadSize);
                }
            } else {
                model.Size = "";
            }
        }

        /// <summary>
        /// Hides every container so that each AwakeFromNib case only has to reveal the sections it
        /// uses.
        /// </summary>
        void HideAllFields ()
        {
            IconContainer.Hidden = true;
            DescriptionContainer.Hidden = true;
            DependenciesContainer.Hidden = true;
            VersionedDependenciesContainer.Hidden = true;
            AdditionalInfoContainer.Hidden = true;
            ButtonContainer.Hidden = true;
            DownloadSizeContainer.Hidden = true;
            LicenseWarningContainer.Hidden = true;

        }

        /// <summary>
        /// Fills the additional-info view in the same way as the licence: cleared, appended, styled
        /// at 1.18 across the full range, centred and grey, then its height constraint is fitted to
        /// the text.
        /// </summary>
        void SetAdditionalInfoFromModel ()
        {
            var paragraphStyle = new NSMutableParagraphStyle ();
            paragraphStyle.LineHeightMultiple = 1.18f;
            AdditionalInfo.DefaultParagraphStyle = paragraphStyle;
            AdditionalInfo.TextStorage.MutableString.SetString (new NSString (string.Empty));
            AdditionalInfo.TextStorage.Append (model.AdditionalInfo);
            AdditionalInfo.TextStorage.AddAttribute (NSStringAttributeKey.ParagraphStyle, paragraphStyle, new NSRange (0, AdditionalInfo.TextStorage.Length));
            AdditionalInfo.TextStorage.SetAlignment (NSTextAlignment.Center, new NSRange (0, AdditionalInfo.TextStorage.MutableString.Length));
            AdditionalInfo.TextColor = DisabledColor;
            UpdateHeightConstraintToFitContents (AdditionalInfo, AdditionalInfoHeight);
        }

        /// <summary>
        /// Can only turn the parent on, never off. It acts when the user has not set the parent to
        /// Ignored and the parent is currently unselected. Example: parent unselected and MacJDK
        /// selected gives a selected parent; with no dependencies, Any is false and the parent
        /// stays unselected.
        /// </summary>
        void MarkParentItemSelectedBasedOnDeps ()
        {
            if (model.SoftwareItem.UserSelectedForInstallation != UserSelectionState.Ignored) {
                if (model.SoftwareItem.SelectedForInstallation == false) {
                    model.SoftwareItem.SelectedForInstallation = model.Dependencies.Any (d => d.SoftwareItem.SelectedForInstallation == true);
                }
            }
        }

        void UpdateHeightConstraintToFitContents (NSTextView textView, NSLayoutConstraint constraint)
        {
			// Measures the text at the view's current frame width with unlimited height. The
			// result is only correct once the frame has its final width.
			var size = textView.AttributedString.SizeForWidth ((float)textView.Frame.Size.Width, float.MaxValue);
            constraint.Constant = size.Height;
        }

        /// <summary>
        /// Applies only to the Visual Studio and MonoDevelop panels, the only ones that show the
        /// licence.
        /// </summary>
        void ShrinkFieldsIfLicenseIsCut ()
        {
            if (model.SoftwareItem.GenericName != "VisualStudioMac" && model.SoftwareItem.GenericName != "MonoDevelop") {
                return;
            }
            // The 80-point margin, 16-point gap and 262-point target are fixed layout figures
            // compared against the sum of the three measured text heights.
            float dockListBottomMargin = 80f;
            float distanceBetweenViews = 16f;
            float visibleScreenHeight = 262f; // target height - height of top part
            float minDescriptionFont = 9f;
            float minAdditionalInfoFont = 8f;

            nfloat descriptionFontSize = Description.Font.PointSize;
            NSFont additionalInfoFont = AdditionalInfo.Font;

            // Example: description 60, additional info 40 and licence 90 give 80+60+16+40+90 =
            // 286, which is more than 262, so a pass runs. The licence height is never changed
            // inside the loop.
            while (dockListBottomMargin + DescriptionHeight.Constant  + distanceBetweenViews + AdditionalInfoHeight.Constant + LicenseWarningHeight.Constant > visibleScreenHeight) {

                // Stops before either font would drop below its floor. A description starting at
                // 13 points allows at most four passes, down to 9.
                if (descriptionFontSize - 1 <  minDescriptionFont || additionalInfoFont.PointSize - 1 < minAdditionalInfoFont) break; //break if we've hit minimum font sizes but it still doesn't fit

                descriptionFontSize--;
                float newDescriptionFontSize = (float)descriptionFontSize;
                // Rebuilds the shared model's description at the new size, puts it into the
                // Description view as the load does, and then remeasures the view.
                ReformatVS4MDescription(null, newDescriptionFontSize);
                Description.TextStorage.MutableString.SetString(new NSString(string.Empty));
                Description.TextStorage.Append (model.Description);
                Description.TextStorage.AddAttribute (NSStringAttributeKey.ParagraphStyle, Description.DefaultParagraphStyle, new NSRange (0, Description.TextStorage.Length));
                Description.TextStorage.SetAlignment (NSTextAlignment.Center, new NSRange (0, Description.TextStorage.MutableString.Length));
                UpdateHeightConstraintToFitContents(Description, DescriptionHeight);

                // Uses the same font name one point smaller, and keeps it for the next pass's
                // floor check.
                NSFont newAdditionalInfoFont = NSFont.FromFontName(additionalInfoFont.FontName, additionalInfoFont.PointSize - 1);
                AdditionalInfo.Font = newAdditionalInfoFont;
                additionalInfoFont = newAdditionalInfoFont;
                UpdateHeightConstraintToFitContents(AdditionalInfo, AdditionalInfoHeight);
            }
        }

        #endregion

        #region UI

        /// <summary>
        /// The outlets below are connected from the nib and are only valid after the view has
        /// loaded.
        /// </summary>
        [Outlet]
        NSImageView Icon { get; set; }
        [Outlet]
        NSTextView Description { get; set; }
        [Outlet]
        NSStackView Dependencies { get; set; }
        [Outlet]
        NSTextField DependenciesHeaderLabel { get; set; }
        [Outlet]
        NSStackView VersionedDependencies { get; set; }
        [Outlet]
        NSTextView AdditionalInfo { get; set; }
        [Outlet]
        NSButton Button { get; set; }
        [Outlet]
        NSTextField DownloadSize { get; set; }
        [Outlet]
        NSTextView LicenseWarning { get; set; }
        [Outlet]
        NSStackView IconContainer { get; set; }
        [Outlet]
        NSStackView DescriptionContainer { get; set; }
        [Outlet]
        NSStackView DependenciesContainer { get; set; }
        [Outlet]
        NSStackView VersionedDependenciesContainer { get; set; }
        [Outlet]
        NSStackView AdditionalInfoContainer { get; set; }
        [Outlet]
        NSStackView ButtonContainer { get; set; }
        [Outlet]
        NSBox DownloadSizeContainer { get; set; }
        [Outlet]
        NSBox LicenseWarningContainer { get; set; }
        [Outlet]
        NSLayoutConstraint AdditionalInfoHeight { get; set; }
        [Outlet]
        NSLayoutConstraint LicenseWarningHeight { get; set; }
        [Outlet]
        NSLayoutConstraint DescriptionHeight { get; set; }

        /// <summary>
        /// Disposes each outlet that is set and nulls it, so calling this a second time does
        /// nothing.
        /// </summary>
        void ReleaseDesignerOutlets ()
        {
            if (Icon != null) {
                Icon.Dispose ();
                Icon = null;
            }
            if (Description != null) {
                Description.Dispose ();
                Description = null;
            }
            if (Dependencies != null) {
                Dependencies.Dispose ();
                Dependencies = null;
            }
            if (DependenciesHeaderLabel != null) {
                DependenciesHeaderLabel.Dispose ();
                DependenciesHeaderLabel = null;
            }
            if (VersionedDependencies != null) {
                VersionedDependencies.Dispose ();
                VersionedDependencies = null;
            }
            if (AdditionalInfo != null) {
                AdditionalInfo.Dispose ();
                AdditionalInfo = null;
            }
            if (Button != null) {
                Button.Dispose ();
                Button = null;
            }
            if (DownloadSize != null) {
                DownloadSize.Dispose ();
                DownloadSize = null;
            }
            if (LicenseWarning != null) {
                LicenseWarning.Dispose ();
                LicenseWarning = null;
            }
            if (IconContainer != null) {
                IconContainer.Dispose ();
                IconContainer = null;
            }
            if (DescriptionContainer != null) {
                DescriptionContainer.Dispose ();
                DescriptionContainer = null;
            }
            if (DependenciesContainer != null) {
                DependenciesContainer.Dispose ();
                DependenciesContainer = null;
            }
            if (VersionedDependenciesContainer != null) {
                VersionedDependenciesContainer.Dispose ();
                VersionedDependenciesContainer = null;
            }
            if (AdditionalInfoContainer != null) {
                AdditionalInfoContainer.Dispose ();
                AdditionalInfoContainer = null;
            }
            if (ButtonContainer != null) {
                ButtonContainer.Dispose ();
                ButtonContainer = null;
            }
            if (DownloadSizeContainer != null) {
                DownloadSizeContainer.Dispose ();
                DownloadSizeContainer = null;
            }
            if (LicenseWarningContainer != null) {
                LicenseWarningContainer.Dispose ();
                LicenseWarningContainer = null;
            }
            if (AdditionalInfoHeight != null) {
                AdditionalInfoHeight.Dispose ();
                AdditionalInfoHeight = null;
            }
            if (LicenseWarningHeight != null) {
                LicenseWarningHeight.Dispose ();
                LicenseWarningHeight = null;
            }
            if (DescriptionHeight != null) {
                DescriptionHeight.Dispose ();
                DescriptionHeight = null;
            }
        }
        #endregion

        /// <summary>
        /// Re-reads every row from its software item. shouldCheckDependencies is passed as false so
        /// a refresh never force-checks rows, but the disable flag is still applied.
        /// </summary>
        public void RefreshDependenciesUI ()
        {
            foreach (var pdic in productDependencyItemControllers) {
                pdic.Model.ReadFromSoftwareItem(shouldDisableDependencies, false, this);
                pdic.ReadFromModel ();
            }
        }

        #region Models
        /// <summary>
        /// Data for one dependency row: label, state text, checkbox and whether it can be toggled.
        /// All of it is derived from the software item by ReadFromSoftwareItem.
        /// </summary>
        public class ProductDependencyModel {
            ProductDetailsController parent;

            /// <summary>
            /// The model's fields are filled during construction, so the flags take effect as soon
            /// as the model exists.
            /// </summary>
            public ProductDependencyModel (ISoftwareItem dependency, bool shouldDisableDependencies, bool shouldCheckDependencies, ProductDetailsController parent)
            {
                this.parent = parent;
                SoftwareItem = dependency;
                ReadFromSoftwareItem(shouldDisableDependencies, shouldCheckDependencies, parent);
            }

            public string Name { get; set; }
            public string State { get; set; }
            public bool IsEnabled { get; set; }
            public bool IsChecked { get; set; }
            public ISoftwareItem SoftwareItem { get; private set; }

            public void ReadFromSoftwareItem (bool shouldDisableDependencies, bool shouldCheckDependencies, ProductDetailsController parent)
            {
                Name = SoftwareItem.Name;
                // A user choice other than None decides the checkbox: only NeedsInstall checks it.
                // With None, the item's SelectedForInstallation is used. Example: user Ignored
                // gives unchecked, even if the item is selected.
                IsChecked = SoftwareItem.UserSelectedForInstallation != UserSelectionState.None ? SoftwareItem.UserSelectedForInstallation == UserSelectionState.NeedsInstall : SoftwareItem.SelectedForInstallation;

                // The ASDK item uses the same four IsInstalled/NeedsInstall cases as other items,
                // plus the SDK-location flag. Installed and needing install: enabled, "Update to"
                // label. Not installed and needing install: enabled, size label. Installed and not
                // needing install: locked and checked, version label. Neither: locked and
                // unchecked, empty.
                if (SoftwareItem.GenericName == "ASDK") {
                    if (SoftwareItem.IsInstalled && SoftwareItem.NeedsInstall)
                    {
                        IsEnabled = true;
                        State = string.Format(GetString("Update to {0}"), SoftwareItem.VersionFull ?? SoftwareItem.VersionShort);
                    }

                    if (!SoftwareItem.IsInstalled && SoftwareItem.NeedsInstall)
                    {
                        IsEnabled = true;
                        State = SoftwareItem.DownloadSize == 0 ? "" : Utilities.FormatSize(SoftwareItem.DownloadSize);
                    }

                    if (SoftwareItem.IsInstalled && !SoftwareItem.NeedsInstall)
                    {
                        IsEnabled = false;
                        IsChecked = true;
                        State = SoftwareItem.VersionFull ?? SoftwareItem.VersionShort;
                    }

                    if (!SoftwareItem.IsInstalled && !SoftwareItem.NeedsInstall)
                    {
                        IsEnabled = false;
                        IsChecked = false;
                        State = "";
                    }

                    // The cast throws if the ASDK item is not an AndroidSoftwareItem. The value is
                    // written to the parent passed in, so the last ASDK read decides the button.
                    parent.ShouldEnableSDKLocationButton = ((AndroidSoftwareItem)SoftwareItem).UserInteractionRequired;
                }
                else if (!SoftwareItem.IsInstalled)
                {
                    if (SoftwareItem.NeedsInstall)
                    {
                        IsEnabled = true;
                        // A zero download size shows an empty label instead of "0".
                        State = SoftwareItem.DownloadSize == 0 ? "" : Utilities.FormatSize(SoftwareItem.DownloadSize);
                    }
                    else
                    {
                        IsChecked = false;
                        IsEnabled = false;
                        State = "";
                    }
                }
                else
                {
                    if (SoftwareItem.NeedsInstall)
                    {
                        IsEnabled = true;
                        State = string.Format(GetString("Update to {0}"), SoftwareItem.VersionFull ?? SoftwareItem.VersionShort);
                    }
                    else
                    {
                        IsEnabled = false;
                        IsChecked = true;
                        State = SoftwareItem.VersionFull ?? SoftwareItem.VersionShort;
                    }
                }

                // When neither HAXM nor ASDK is installed, HAXM copies ASDK's user selection and
                // is locked, so it follows the Android SDK row.
                if (SoftwareItem.GenericName == "HAXM" && SoftwareItem.NeedsInstall)
                {
                    var asdkSI = InstallationState.Instance.SoftwareItems.Values.FirstOrDefault (item => item.GenericName == "ASDK");
                    if (asdkSI != null && !asdkSI.IsInstalled && !SoftwareItem.IsInstalled)
                    {
                        SoftwareItem.UserSelectedForInstallation = asdkSI.UserSelectedForInstallation;
                        IsChecked = SoftwareItem.UserSelectedForInstallation != UserSelectionState.None ? SoftwareItem.UserSelectedForInstallation == UserSelectionState.NeedsInstall : SoftwareItem.SelectedForInstallation;
                        IsEnabled = false;
                    }
                }
                // Disabling overrides everything above: rows are locked, rows that need installing
                // are unchecked, and the item and its dependencies are deselected. Installed items
                // keep their checkmark.
                if (shouldDisableDependencies) {
                    IsEnabled = false;
                    if (SoftwareItem.NeedsInstall){
                        IsChecked = false;
                    }
                    SetSelectedForInstallation (false);
                }

                // Runs after the disable block, so when both flags are set, no row ends up
                // force-checked, because disabling has already cleared IsEnabled.
                if (shouldCheckDependencies) {
                    if(IsEnabled){
                        IsChecked = true;
                        SetSelectedForInstallation (true);
                    }
                }
            }

            /// <summary>
            /// Passes the item and value on to Utilities.SelectAllDependencies, which handles the
            /// item's dependencies.
            /// </summary>
            public void SetSelectedForInstallation (bool value)
            {
                Utilities.SelectAllDependencies (SoftwareItem, value);
            }
        }

        /// <summary>
        /// Per-product panel content. One static instance exists for each product kind and is
        /// reused across controllers.
        /// </summary>
        public class ProductDetailsModel {
            public ISoftwareItem SoftwareItem { get; set; }
            public string IconFileName { get; set; }
            public NSMutableAttributedString Description { get; set; }
            public NSMutableAttributedString AdditionalInfo { get; set; }
            public List<ProductDependencyModel> Dependencies { get; set; }
            public List<VersionedProductDependencyModel> VersionedDependencies { get; set; }
            public string ButtonText { get; set; }
            public string Size { get; set; }
            public NSMutableAttributedString License { get; set; }

            /// <summary>
            /// Sorts by rank: MacJDK 0, HAXM 1, anything else 2, ASDK 3. Example: [ASDK, X, MacJDK]
            /// sorts to MacJDK, X, ASDK. List.Sort is not stable, so items with equal rank can come
            /// out in any order.
            /// </summary>
            static Comparison<ISoftwareItem> ASDKDepsComparison = (x, y) => GetUIOrder(x) - GetUIOrder(y);
            static Comparison<ProductDependencyModel> ProductDepModelComparison = (x, y) => ASDKDepsComparison(x.SoftwareItem, y.SoftwareItem);

            /// <summary>
            /// Collects the dependencies into a HashSet, so an item reached along several paths
            /// appears once. The product itself and non-selectable items are dropped, and each
            /// remaining item becomes a row model that reads its state immediately. The result
            /// replaces any earlier list on the shared model.
            /// </summary>
            public void ReadDependenciesFromSoftwareItem (bool shouldDisableDependencies, bool shouldCheckDependencies, ProductDetailsController parent)
            {
                var glist = new HashSet<ISoftwareItem>();
                Utilities.GatherAllDependencies(SoftwareItem, glist);
                Dependencies = glist
                    .Where(dep => dep.GenericName != SoftwareItem.GenericName && dep.IsSelectable)
                    .Select(dep => new ProductDependencyModel(dep, shouldDisableDependencies, shouldCheckDependencies, parent)).ToList ();
                Dependencies.Sort (ProductDepModelComparison);
            }

            /// <summary>
            /// Lower ranks appear higher in the list. Any name not listed here ranks 2, between
            /// HAXM and ASDK.
            /// </summary>
            private static int GetUIOrder (ISoftwareItem asdkDependencySI)
            {
                switch (asdkDependencySI.GenericName) {
                case "MacJDK":
                    return 0;
                case "HAXM":
                    return 1;
                case "ASDK":
                    return 3;
                default:
                    return 2;
                }
            }
        }

        /// <summary>
        /// A name with a list of version strings and an integer index chosen as the default.
        /// </summary>
        public class VersionedProductDependencyModel {
            public string Name { get; set; }
            public List<string> Versions { get; set; }
            public int DefaultVersionIndex { get; set; }
        }
        #endregion
    }
}
