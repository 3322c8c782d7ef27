/*
 * Shows one dependency row: a titled button, a "Version : " label and a combo box preloaded with
 * two version strings. Both the view and the controller route every constructor to an empty
 * Initialize. The parameterless controller constructor loads the VersionedProductDependencyItem
 * nib from the main bundle. The outlets that the nib fills are set up in AwakeFromNib and released
 * by ReleaseDesignerOutlets.
 */
using AppKit;
using Foundation;
using ObjCRuntime;
using System;
using System.Linq;
using Xamarin.Web.Installer;

namespace MacInstaller
{
	using Installer = Xamarin.Web.Installer.Installer;

	public partial class VersionedProductDependencyItem : NSView
	{
		#region Constructors

		public VersionedProductDependencyItem (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public VersionedProductDependencyItem (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}
		#endregion
	}



	public partial class VersionedProductDependencyItemController : NSViewController
	{
		#region Constructors

		// Called when created from unmanaged code
		public VersionedProductDependencyItemController (IntPtr handle) : 	base (handle)
		{
			Initialize ();
		}

		// Called when created directly from a XIB file`
		[Export ("initWithCoder:")]
		public VersionedProductDependencyItemController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Call to load from the XIB/NIB file
		public VersionedProductDependencyItemController () : base ("VersionedProductDependencyItem", NSBundle.MainBundle)
		{
			Initialize ();
		}

		// Shared initialization code
		void Initialize ()
		{
		}

		#endregion

		//strongly typed view accessor
		public new VersionedProductDependencyItem View {
			get {
				// The nib's root view must be a VersionedProductDependencyItem, or this cast
				// throws InvalidCastException.
				return (VersionedProductDependencyItem)base.View;
			}
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			Name.Title = ".NET Core!";

			VersionLabel.StringValue = "Version : ";

			// The items are added before selecting, so that index 0 exists and refers to "1.0".
			Version.Add (new NSString ("1.0"));
			Version.Add (new NSString ("2.0"));

			// Cannot set the value above size of items
			Version.SelectItem (0);
		}

		#region outlets
		[Outlet]
		NSTextField VersionLabel {
			get;
			set;
		}

		[Outlet]
		NSButton Name {
			get;
			set;
		}


		[Outlet]
		NSComboBox Version {
			get;
			set;
		}

		#endregion
	}
}
