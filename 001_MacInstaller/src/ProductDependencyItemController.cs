/*
 * Binds one optional-component row to a dependency model. The checkbox shows the model's name,
 * enabled flag and checked state, and the text field shows its State string. When the user toggles
 * the checkbox, the model is told whether it is selected for installation, and then OnChecked is
 * raised.
 */
using System;
using System.Linq;

using Foundation;
using AppKit;
using Xamarin.MacDev;
using Xamarin.Web.Installer;
using CoreGraphics;
using Xamarin.Web.Installer.Telemetry;

namespace MacInstaller
{
	[Register ("ProductDependencyItemController")]
	public class ProductDependencyItemController : NSViewController
	{
		#region Constructors

		// Called when created from unmanaged code
		public ProductDependencyItemController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public ProductDependencyItemController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Call to load from the XIB/NIB file
		public ProductDependencyItemController () : base ("ProductDependencyItem", NSBundle.MainBundle)
		{
			Initialize ();
		}
		public ProductDependencyItemController (ProductDetailsController.ProductDependencyModel model) : this ()
		{
			Initialize ();

			// Model must be set before the view loads, because AwakeFromNib reads it.
			Model = model;
		}
		#endregion

		public ProductDetailsController.ProductDependencyModel Model { get; private set; }

		public event EventHandler OnChecked;

		public ProductDependencyItem View {
			get { return (ProductDependencyItem) base.View; }
		}

		// Shared initialization code
		void Initialize ()
		{
		}

		/// <summary>
		/// Can be called again after the model changes to bring the row up to date.
		/// </summary>
		public void ReadFromModel ()
		{
			Name.Title = Model.Name;
			Name.Enabled = Model.IsEnabled;
			Name.State = Model.IsChecked ? NSCellStateValue.On : NSCellStateValue.Off;

			Size.StringValue = Model.State;
		}

		// This code will run when the view is fully instantiated from the main NIB that we have told it to load (in the constructor above),
		// and all of the objects in the constructor have been associated with their outlets.
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			ReadFromModel ();
			Name.Activated += (sender, e) => {
				// The model is updated before OnChecked fires, so handlers see the new selection;
				// the sender is this controller.
				Model.SetSelectedForInstallation (Name.State == NSCellStateValue.On);
				OnChecked (this, e);
			};
		}

		[Outlet]
		NSButton Name { get; set; }

		/// <summary>
		/// Despite its name, this field shows the model's State string.
		/// </summary>
		[Outlet]
		NSTextField Size { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (Name != null) {
				Name.Dispose ();
				Name = null;
			}

			if (Size != null) {
				Size.Dispose ();
				Size = null;
			}
		}
	}
}
