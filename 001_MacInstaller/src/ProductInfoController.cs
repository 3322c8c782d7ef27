/*
 * Shows one software item as a selectable row: a name label, a version or state line, an icon, an
 * optional checkbox, a dependency indicator and a box whose fill marks selection. The check state
 * and icon can be set before the nib loads; they are held in fields and applied in AwakeFromNib,
 * after which the setters write to the outlets directly. SetInfo builds the label text from the
 * item's GenericName and its install state, and looks up the item's dependencies in
 * InstallationState. Mouse-up and checkbox clicks are forwarded as OnClicked and OnChecked, and
 * outlet changes go through RunOnMainThread.
 */
namespace MacInstaller
{
	using System;
	using System.Linq;
	using System.Text;
	using Foundation;
	using AppKit;
	using Mono.Unix;
	using Xamarin.Web.Installer;
	using Xamarin.Web.Installer.Installer;

	[Register("ProductInfoController")]
	public class ProductInfoController : AppKit.NSViewController
	{
		/// <summary>
		/// Read once in AwakeFromNib. False hides the checkbox, and true wires its Activated event.
		/// </summary>
		bool showCheck;
		/// <summary>
		/// The last requested check state. It is kept even while Check is null, so AwakeFromNib can
		/// apply it.
		/// </summary>
		bool isSelected;
		bool enabled = true;
		StringBuilder text;
		int versionStart = -1;
		int versionLength;
		/// <summary>
		/// Holds an image set through IconImage before the Icon outlet exists.
		/// </summary>
		NSImage icon;

		public NSColor VersionColor { get; set; } = NSColor.FromRgb(152, 152, 152);

		public NSColor DisabledColor { get; set; } = NSColor.LightGray;

		public NSColor EnabledColor { get; set; } = NSColor.Black;

		public NSColor AddLabelColor { get; set; } = NSColor.LabelColor.ColorWithAlphaComponent(0.5f);

		public ProductInfoController (IntPtr handle) : base (handle) {
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ProductInfoController (Foundation.NSCoder coder)
			: base (coder)
		{
			Initialize ();
		}

		public ProductInfoController ()
			: base ("ProductInfo", NSBundle.MainBundle) 
		{
			Initialize ();
		}

		/// <summary>
		/// Chains to the nib constructor first. The flags are only stored here and take effect in
		/// AwakeFromNib, and a null item throws.
		/// </summary>
		public ProductInfoController (bool showCheck, Xamarin.Web.Installer.Installer.ISoftwareItem si, bool isChecked = false)
			: this ()
		{
			if (si == null)
				throw new ArgumentNullException ("si");

			this.showCheck = showCheck;
			this.isSelected = isChecked;
			
			SoftwareItem = si;
		}

		public event EventHandler OnClicked;
		public event EventHandler OnChecked;

		public bool IsChecked {
			// Reports false until the checkbox outlet is loaded, whatever was set.
			get { return Check == null ? false : Check.State == NSCellStateValue.On; }
			set { RunOnMainThread (delegate {
					isSelected = value;
					if (Check == null)
						return;
					Check.State = value ? NSCellStateValue.On : NSCellStateValue.Off;
				});
			}
		}
		
		/// <summary>
		/// The rounded mask is built once, only when the view is layer-backed and has no mask yet.
		/// It is 3 points wider than the bounds, so a 200-point row gets a 203-point mask.
		/// </summary>
		public void SetSelected (bool makeSelected = true)
		{
			if(View.Layer != null && View.Layer.Mask == null){
				var bounds = View.Bounds;
				bounds.Width += 3;
				var mask = new CoreAnimation.CALayer () {
					Frame = bounds,
					CornerRadius = 3,
					BackgroundColor = NSColor.Black.CGColor,
				};
				
				View.Layer.Mask = mask;
			}

			RunOnMainThread (delegate {
				OuterBox.FillColor = makeSelected ? NSColor.FromRgb(237, 237, 237) : NSColor.White;
			});
		}

		public NSImage IconImage {
			get { return Icon == null ? null : Icon.Image; }
			set {
				RunOnMainThread (delegate {
					// Before the nib loads, the image is kept in the field and applied in
					// AwakeFromNib.
					if (Icon == null) {
						icon = value;
						return;
					}
					Icon.Image = value;
				});
			}
		}

		public NSFont Font { get { return Info?.Font; } }

		public string Text {
			// Uses the label's current string once Info is loaded; before that, the builder's
			// content or an empty string.
			get { return Info == null ? text == null ? string.Empty : text.ToString () : Info.StringValue; }
		}

		public Xamarin.Web.Installer.Installer.ISoftwareItem SoftwareItem { get; }

		public bool Enabled {
			get { return enabled; }
			set {
				enabled = value;
				SetEnabled ();
			}
		}

		public string ID { get; set; }

		public new ProductInfo View {
			get { return (ProductInfo)base.View; }
		}

		void Initialize ()
		{
		}
		
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			View.Controller = this;
			// A backing layer is needed for the mask that SetSelected installs.
			View.WantsLayer = true;
			
			if (icon != null)
				Icon.Image = icon;
			SetInfo ();
			SetEnabled ();
			
			if (!showCheck) {
				Check.Hidden = true;
			} else {
				// Pushes the state recorded before loading onto the now-existing checkbox.
				IsChecked = isSelected;
				Check.Activated += delegate (object sender, EventArgs e) {
					OnChecked (this, e);
				};
			}
		}

		public void SetInfo ()
		{
			// Returns early while the outlets are not yet loaded; AwakeFromNib calls this again.
			if (Info == null) {
				return;
			}

			NSMutableAttributedString itemText;
			var si = SoftwareItem;

			if (si.GenericName.Equals ("VisualStudioMac")) {
				itemText = new NSMutableAttributedString ("Visual Studio for Mac");
			} else if (si.GenericName.Equals ("XAMMAC")) {
				itemText = new NSMutableAttributedString ("macOS");
			} else if (si.GenericName.Equals ("DotNetCore20")) {
				itemText = new NSMutableAttributedString (".NET Core");
				var subString = new NSAttributedString (" + ASP.NET Core", NSFont.SystemFontOfSize (VersionInfo.Font.PointSize), VersionInfo.TextColor);
				itemText.Append (subString);
			} else if (si.GenericName.Equals ("XAndroid") || si.GenericName.Equals ("XIOS")) {
				// For example, "Xamarin.Android" becomes "Android", followed by " + Xamarin.Forms"
				// in the version line's font size and colour.
				itemText = new NSMutableAttributedString (si.Name.Replace ("Xamarin.", String.Empty).Replace ("Xamarin ", string.Empty));
				var subString = new NSAttributedString (" + Xamarin.Forms", NSFont.SystemFontOfSize (VersionInfo.Font.PointSize), VersionInfo.TextColor);
				itemText.Append (subString);
			} else {
				itemText = new NSMutableAttributedString (si.Name);
			}

			var prefix = Utilities.GetShortStateForProductSelectionItem (si, Catalog.GetString ("Update to"), Catalog.GetString ("Installed") + " –", null);

			// The version is VersionFull, falling back to VersionShort. A prefix P and version V
			// give "P V", and a missing version or prefix drops to the next cases.
			if (!string.IsNullOrEmpty(prefix) && !string.IsNullOrEmpty(si.VersionFull ?? si.VersionShort)) {
				VersionInfo.StringValue = $"{prefix} {si.VersionFull ?? si.VersionShort}";
			} else if (!si.IsInstalled && si.NeedsInstall) {
				VersionInfo.StringValue = si.VersionFull ?? si.VersionShort;
			} else {
				VersionInfo.StringValue = String.Empty;
			}

			// These two checks run after the cases above and blank the version line for these item
			// kinds regardless of state.
			if (si is DotnetCore20 dotnetCore && !dotnetCore.MeetsMinOSRequirements()) {
				VersionInfo.StringValue = String.Empty;
			}

			if (si is HAXMSoftwareItem haxmSoftwareItem && haxmSoftwareItem.UseNativeHypervisor()) {
				VersionInfo.StringValue = String.Empty;
			}

			RunOnMainThread (delegate {
				Info.AttributedStringValue = itemText;
				Info.SizeToFit ();
				if (si.DependsOn != null && si.DependsOn.Count > 0) {
					// Dependencies are matched by GenericName against every known item.
					var deps = InstallationState.Instance.SoftwareItems.Values.Where(item => si.DependsOn.Contains(item.GenericName)).Distinct();

					var hasSelectableDeps = deps.Any(dep => dep.IsSelectable);
					// The indicator is computed before XProfiler is appended, so XProfiler affects
					// only the "Updates available" text.
					DepsIndicator.Hidden = !hasSelectableDeps;

					// XProfiler needed for the managed profiler.
					if (si.GenericName == "MonoDevelop" || si.GenericName.Equals("VisualStudioMac")) {
						if (!deps.Any (dep => dep.GenericName == "XProfiler"))
							deps = deps.Concat (new [] { InstallationState.Instance.SoftwareItems.Values.First (item => item.GenericName == "XProfiler") });
					}

					// An installed item that needs nothing itself still shows "Updates available"
					// when any selectable dependency needs installing.
					if (si.IsInstalled && !si.NeedsInstall && deps.Any (dep => dep.IsSelectable && dep.NeedsInstall)) {
						VersionInfo.StringValue = Catalog.GetString("Updates available");
					}
				} else {
					DepsIndicator.Hidden = true;
				}
			});
		}

		public bool AcceptsFirstMouse (NSEvent theEvent)
		{
			return true;
		}
		
		public override void MouseUp (NSEvent theEvent)
		{
			// Raised on every mouse-up in the row.
			OnClicked (this, EventArgs.Empty);
		}

		void SetEnabled ()
		{
			RunOnMainThread (delegate {
				// Only the checkbox reflects the enabled flag; the rest of the row is unchanged.
				if (Check != null)
					Check.Enabled = enabled;
			});
		}

		void RunOnMainThread (Action code)
		{
			// The supplied code runs on the main thread inside the ThreadWrapper scope.
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (new Action (delegate {
					code ();
				}));
			}
		}

		[Outlet]
		NSButton Check { get; set; }

		[Outlet]
		NSImageView DepsIndicator { get; set; }

		[Outlet]
		NSImageView Icon { get; set; }

		[Outlet]
		NSTextField Info { get; set; }

		[Outlet]
		NSBox OuterBox { get; set; }

		[Outlet]
		NSTextField VersionInfo { get; set; }

		/// <summary>
		/// Disposes and clears all six outlets. Because of the null checks, a repeated call does
		/// nothing.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (Check != null) {
				Check.Dispose ();
				Check = null;
			}
			if (Icon != null) {
				Icon.Dispose ();
				Icon = null;
			}
			if (Info != null) {
				Info.Dispose ();
				Info = null;
			}
			if (VersionInfo != null) {
				VersionInfo.Dispose ();
				VersionInfo = null;
			}
			if (DepsIndicator != null) {
				DepsIndicator.Dispose ();
				DepsIndicator = null;
			}
			if (OuterBox != null) {
				OuterBox.Dispose ();
				OuterBox = null;
			}
		}
	}
}
