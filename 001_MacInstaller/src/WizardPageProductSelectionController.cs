/*
 * Runs the product selection page. It builds one row per software item from the shared
 * InstallationState, lays the rows out in the Products view and shows the highlighted item's
 * details in the ProductDetails view. Ticking a row records the user's choice on its item and
 * reruns dependency resolution through UpdateInstallationState. It then refreshes the details
 * pane, the download size and the continue button, in that order, because the last two read the
 * selections just resolved. lastProduct tracks the highlighted row across handlers.
 * hasSomethingToInstallOrUpdate, set by CalculateInstallButtonState, is what CanContinue returns
 * after it settles any pending Android SDK choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CoreGraphics;
using Foundation;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;
using AppKit;
using Xamarin.Installer.AndroidSDK;
using Xamarin.AndroidTools;
using Microsoft.VisualStudio.Telemetry;
using Mono.Unix;

namespace MacInstaller
{
	[Register ("WizardPageProductSelectionController")]
	public class WizardPageProductSelectionController : WizardPageProductListController
	{
        private string descImageText = string.Empty;
        private NSTextView textView = new NSTextView();
        const string BULLET_TEXT = "•";

        static readonly string title = Mono.Unix.Catalog.GetString("What would you like to install?");
        /// <summary>
        /// Rebuilt on every activation; null until the page is first activated.
        /// </summary>
        List<ProductInfoController> productInfoControllers;
        AndroidLocationModalController locationModalController;
        ProductDetailsController productDetailsController;
        /// <summary>
        /// Count of ticked rows. It is set by the initial selection in Activated and moves by one
        /// on each tick or untick.
        /// </summary>
        int selectedProducts;
        /// <summary>
        /// The row that is highlighted and whose details are shown. It is passed by ref so
        /// ToggleSelected can move it.
        /// </summary>
        ProductInfoController lastProduct;
        /// <summary>
        /// Written only by CalculateInstallButtonState and returned by CanContinue.
        /// </summary>
        bool hasSomethingToInstallOrUpdate;

        public WizardPageProductSelectionController (IntPtr handle) : base (handle)
        {
            Initialize(WizardPages.ProductSelection, string.Empty, title);
        }
		
        [Export("initWithCoder:")]
        public WizardPageProductSelectionController(NSCoder coder) : base(coder)
        {
            Initialize(WizardPages.ProductSelection, string.Empty, title);
        }

        public WizardPageProductSelectionController() : base("WizardPageProductSelection", NSBundle.MainBundle)
        {
            Initialize(WizardPages.ProductSelection, string.Empty, title);
        }

        [Outlet]
        NSView Products { get; set; }

        [Outlet]
        NSView ProductDetails { get; set; }

        private void ReleaseDesignerOutlets()
        {
            if (Products != null) {
                Products.Dispose ();
                Products = null;
            }

            if (ProductDetails != null) {
                ProductDetails.Dispose ();
                ProductDetails = null;
            }
        }

        public new WizardPageProductSelection View
        {
            get { return (WizardPageProductSelection) base.View; }
        }

        public override void Activated(bool returningFromErrorPage)
        {
            base.Activated(returningFromErrorPage);

            Owner.ShowBottomLabel ();
            Owner.EnableGoBack ();

            selectedProducts = 0;
            productInfoControllers = InstallationState.Instance.SoftwareItems.Values
                .Where(item => item != null).Select(item =>
                {
                    // Net effect: an item starts selected only if it is selected by default, is
                    // not a required dependency and needs installing. A required dependency yields
                    // false here and is selected later only if dependency resolution picks it. A
                    // default item that is up to date also starts unselected.
                    bool makeSelected = item.NeedsInstall && !item.IsRequiredDependency;
                    bool isSelected =item.IsRequiredDependency || item.SelectedByDefault
                        ? makeSelected : item.SelectedByDefault;

                    item.SelectedForInstallation = isSelected;
                    // Resetting the user's choice to Default makes the later checks fall back to
                    // SelectedForInstallation for every item.
                    item.UserSelectedForInstallation = UserSelectionState.Default;
                    if (isSelected)
                    {
                        ++selectedProducts;
                    }

                    var padded = true;
                    if (item.GenericName == "MonoDevelop" || item.GenericName == "VisualStudioMac")
                    {
                        padded = false;  // MonoDevelop is the item at the top of the list so it doesn't need padding.
                    }

                    var controller = new ProductInfoController(padded, item, false)
                    {
                        IconImage = item.Icon.GetNativeImage<NSImage>("missingimage")
                    };

                    controller.OnChecked += ProductSelected;
                    // A plain click only highlights the row and shows its details; it does not
                    // change selection.
                    controller.OnClicked += (sender, args) =>
                    {
                        var c = sender as ProductInfoController;
                        if (c == null) return;

                        ToggleSelected(c, ref lastProduct);
                    };

                    return controller;
                }).ToList();

            // Update the installation state according to selections
            UpdateInstallationState();

            // Runs after UpdateInstallationState, so the laid-out rows, the total and the button
            // state all reflect the resolved selections.
            ArrangeProductList(productInfoControllers, this.Products);
            SetDefaultProductSelected();
            CalculateTotalToDownload();
            CalculateInstallButtonState();

            // The sheet gets the ASDK row's item, or null when there is no such row.
            locationModalController = new AndroidLocationModalController((AndroidSoftwareItem)productInfoControllers.FirstOrDefault(pic => pic.SoftwareItem.GenericName == "ASDK")?.SoftwareItem);
            // The event is reached through the type, so removing before adding keeps repeated
            // activations from attaching this handler more than once.
            ProductDetailsController.OnAndroidLocationClicked -= LocationButtonClicked;
            ProductDetailsController.OnAndroidLocationClicked += LocationButtonClicked;
        }

        /// <summary>
        /// Highlights product. Only when it differs from last does it unhighlight the old row and
        /// rebuild the details, disabling dependencies when product is unchecked. If anything
        /// throws, product's highlight is undone and last is left unchanged.
        /// </summary>
        void ToggleSelected(ProductInfoController product, ref ProductInfoController last)
        {
            try
            {
                product.SetSelected(true);

                if (last != product)
                {
                    last?.SetSelected(false);

                    ShowProductDetails(product.SoftwareItem, !product.IsChecked);
                }

                last = product;
            }
            catch
            {
                product.SetSelected(false);
            }
        }

        private void SetDefaultProductSelected()
        {
            // Prefers the first IDE row and falls back to the first row. Dependencies are shown
            // ticked only when that row is both checked and enabled.
            var controller = productInfoControllers.FirstOrDefault(controller => controller.SoftwareItem.GenericName == "MonoDevelop" || controller.SoftwareItem.GenericName == "VisualStudioMac")
                             ?? productInfoControllers.FirstOrDefault();

            controller?.SetSelected(true);
            lastProduct = controller;
            ShowProductDetails(controller.SoftwareItem, false, controller.IsChecked && controller.Enabled);
        }

        private void AndroidLocationModal_Cancel(object sender, EventArgs e)
        {
            // Both handlers are removed on either outcome, so the next LocationButtonClicked,
            // which adds them again, does not stack them.
            locationModalController.Cancel -= AndroidLocationModal_Cancel;
            locationModalController.Done -= AndroidLocationModal_Done;
            DismissViewController(locationModalController);
        }

        private void AndroidLocationModal_Done(object sender, EventArgs e)
        {
            locationModalController.Cancel -= AndroidLocationModal_Cancel;
            locationModalController.Done -= AndroidLocationModal_Done;
            DismissViewController(locationModalController);

            // A new SDK location can change the Android item's size and validity, so the details,
            // total and button state are refreshed.
            ShowProductDetails(lastProduct.SoftwareItem, !lastProduct.IsChecked);

            CalculateTotalToDownload();
            CalculateInstallButtonState();
        }

        /// <summary>
        /// For each row, an item picked as a dependency is marked for installation. The checkbox
        /// shows the user's explicit choice when there is one, otherwise whether the item is
        /// selected or already installed. The row is enabled only when its item needs installing,
        /// so an installed, current item with no user choice shows checked but disabled. changedSI
        /// is null when resolving from scratch.
        /// </summary>
        private void UpdateInstallationState(ISoftwareItem changedSI = null, bool logItemState = false)
        {
            //  Update the selection of the other items
            var autoSelectedKeys = Utilities.UpdateComponentsInstallationState(changedSI);

            // Note: it is important that the setting of SelectedForInstallation is separate from the UI enabled/disabled code
            // as the pre-check could have disabled the UI element, and we need to set the property regardless
            foreach (var productInfoController in productInfoControllers)
            {
                if (autoSelectedKeys.ContainsKey(productInfoController.SoftwareItem))
                {
                    // This marks that the item needs to be installed (as dependency)
                    productInfoController.SoftwareItem.SelectedForInstallation = true;
                }

                productInfoController.SetInfo();
                if (productInfoController.SoftwareItem.UserSelectedForInstallation == UserSelectionState.Default)
                {
                    productInfoController.IsChecked = (productInfoController.SoftwareItem.SelectedForInstallation ||
                                                       productInfoController.SoftwareItem.IsInstalled);
                }
                else
                {
                    productInfoController.IsChecked = productInfoController.SoftwareItem.UserSelectedForInstallation ==
                                                      UserSelectionState.Selected;
                }

                productInfoController.Enabled = productInfoController.SoftwareItem.NeedsInstall;

                // If min OS requirements aren't met .NET Core can not be installed so we deselect by default
                if (productInfoController.SoftwareItem is DotnetCore20 netCore && netCore.MeetsMinOSRequirements() == false)
                {
                    // Recorded as a user deselection, so every later count treats the item as
                    // unselected even when dependency resolution marked it above.
                    productInfoController.IsChecked = false;
                    productInfoController.SoftwareItem.SelectedForInstallation = false;
                    productInfoController.SoftwareItem.UserSelectedForInstallation = UserSelectionState.Deselected;
                    productInfoController.Enabled = false;
                }

                // Only SelectNextPage asks for logging, giving one line per component with its
                // final selection.
                if (logItemState)
                {
                    string not = productInfoController.SoftwareItem.SelectedForInstallation ? string.Empty : " NOT";
                    Log.Info(string.Format("Component '{0}'{1} selected by user for installation",
                        productInfoController.SoftwareItem.Name, not));
                }
            }
        }

        /// <summary>
        /// Every call clears the details view and builds a new ProductDetailsController, replacing
        /// the previous one.
        /// </summary>
        void ShowProductDetails(ISoftwareItem si, bool shouldDisableDependencies = false, bool shouldCheckDependencies = false)
        {
            foreach (var child in ProductDetails.Subviews)
            {
                child.RemoveFromSuperview();
            }

            productDetailsController = new ProductDetailsController(this, si, shouldDisableDependencies, shouldCheckDependencies);

            ProductDetails.AddSubview(productDetailsController.View);
        }

        /// <summary>
        /// Handles a checkbox change. It records the user's choice before UpdateInstallationState
        /// so dependency resolution sees it, then highlights the row and rebuilds the details. This
        /// replaces any details ToggleSelected just built, so they reflect the new check state.
        /// </summary>
        void ProductSelected(object sender, EventArgs e)
        {
            var product = sender as ProductInfoController;
            if (product == null)
                return;

            var si = product.SoftwareItem;
            if (si == null)
                return;

            bool isChecked = product.IsChecked;

            selectedProducts += isChecked ? 1 : -1;
            si.SelectedForInstallation = isChecked;
            si.UserSelectedForInstallation = isChecked ? UserSelectionState.Selected : UserSelectionState.Deselected;

            UpdateInstallationState(si);
            ToggleSelected(product, ref lastProduct);
            // lastProduct is the row just toggled unless ToggleSelected threw.
            ShowProductDetails(si, !isChecked, isChecked && lastProduct.Enabled);
            CalculateTotalToDownload();
            CalculateInstallButtonState();
        }

        /// <summary>
        /// An item counts as selected by the user's explicit choice when set, otherwise by
        /// SelectedForInstallation. Selected items not installed are installs, and selected
        /// installed ones that need installing are updates. One of each gives "Install and Update".
        /// None of either gives "Done", enables quit and returns before continue is enabled or the
        /// SDK is checked.
        /// </summary>
        public void CalculateInstallButtonState()
        {
            int installCount = productInfoControllers.Count(pic => (pic.SoftwareItem.UserSelectedForInstallation != UserSelectionState.Default ?
                                                                        pic.SoftwareItem.UserSelectedForInstallation == UserSelectionState.Selected :
                                                                        pic.SoftwareItem.SelectedForInstallation) && !pic.SoftwareItem.IsInstalled);
            int updateCount = productInfoControllers.Count(pic => (pic.SoftwareItem.UserSelectedForInstallation != UserSelectionState.Default ?
                                                                       pic.SoftwareItem.UserSelectedForInstallation == UserSelectionState.Selected :
                                                                       pic.SoftwareItem.SelectedForInstallation) && pic.SoftwareItem.IsInstalled && pic.SoftwareItem.NeedsInstall);
            Owner.DisableQuit(); // Only enable it if nothing to install and user didn't pick a component
            if (updateCount == 0)
            {
                if (installCount == 0)
                {
                    hasSomethingToInstallOrUpdate = false;
                    Owner.EnableQuit();
                    Owner.SetContinueButtonTitle(Catalog.GetString("Done"));
                    Owner.SetBottomLabelText(Catalog.GetString("Nothing to install or update"));
                    return;
                }
                Owner.SetContinueButtonTitle(Catalog.GetString("Install"));
            }
            else if (installCount == 0)
            {
                Owner.SetContinueButtonTitle(Catalog.GetString("Install Updates"));
            }
            else
            {
                Owner.SetContinueButtonTitle(Catalog.GetString("Install and Update"));
            }

            hasSomethingToInstallOrUpdate = true;
            Owner.EnableContinue();

            // Check that we have a complete interaction
            var selectSdkInteraction = InstallationState.Instance.UserInteractions.OfType<AndroidSoftwareItem.AndroidSelectSdkInteraction>().FirstOrDefault();
            var asdk = productInfoControllers.FirstOrDefault(pic => pic.SoftwareItem.GenericName == "ASDK");

            // Continue is blocked when the ASDK row is selected but no SDK is chosen, or when the
            // select-SDK interaction is still incomplete. The message overwrites the download size
            // label, since callers run CalculateTotalToDownload first.
            if ((asdk != null &&
                 (asdk.SoftwareItem.UserSelectedForInstallation != UserSelectionState.Default
                     ? asdk.SoftwareItem.UserSelectedForInstallation == UserSelectionState.Selected
                     : asdk.SoftwareItem.SelectedForInstallation) &&
                 !((AndroidSoftwareItem) asdk.SoftwareItem).HasAndroidSDKSelected) ||
                (selectSdkInteraction != null && !selectSdkInteraction.IsCompleted()))
            {
                Owner.SetBottomLabelText(Catalog.GetString("No valid SDK location selected"));
                Owner.DisableContinue();
            }
        }

        /// <summary>
        /// Sums DownloadSize over selected rows, installed or not, in a ulong starting at zero, so
        /// an empty selection shows zero. Sizes 100 and 20 give 120 before FormatSize renders it.
        /// </summary>
        public void CalculateTotalToDownload()
        {
            var totalSize = productInfoControllers
                .Where(pic => pic.SoftwareItem.UserSelectedForInstallation != UserSelectionState.Default
                    ? pic.SoftwareItem.UserSelectedForInstallation == UserSelectionState.Selected
                    : pic.SoftwareItem.SelectedForInstallation)
                .Aggregate((ulong)0, (total, pic) => total + pic.SoftwareItem.DownloadSize);
            Owner.SetBottomLabelText(string.Format(Catalog.GetString("Download Size: {0}"),
                Utilities.FormatSize(totalSize)));
        }

        /// <summary>
        /// Resolves once more with logging, then lets the shared state update itself before the
        /// base class picks the page.
        /// </summary>
        public override WizardPages SelectNextPage()
        {
            UpdateInstallationState(null, true);
            Utilities.UpdateInstallationStateAndInteractions();
            return base.SelectNextPage();
        }

        /// <summary>
        /// Handlers are added for each presentation and removed again by Done or Cancel.
        /// </summary>
        private void LocationButtonClicked(object sender, EventArgs e)
        {
            locationModalController.Done += AndroidLocationModal_Done;
            locationModalController.Cancel += AndroidLocationModal_Cancel;
            PresentViewControllerAsSheet(locationModalController);
        }

        /// <summary>
        /// Without an installed ASDK item, this just returns the flag. Otherwise the first
        /// select-SDK interaction, if not yet marked to proceed, is completed here. If no SDK is
        /// selected, the default one is; then the item takes the interaction, recomputes its
        /// download size and checks for updates. Whatever SDK ends up selected becomes the
        /// preferred Android SDK path.
        /// </summary>
        public override bool CanContinue()
        {
            var asdk = productInfoControllers.FirstOrDefault(pic => pic.SoftwareItem.GenericName == "ASDK");
            if (asdk == null || !asdk.SoftwareItem.IsInstalled)
            {
                return hasSomethingToInstallOrUpdate;
            }

            var selectSdkInteraction = InstallationState.Instance.UserInteractions
                .OfType<AndroidSoftwareItem.AndroidSelectSdkInteraction>().FirstOrDefault();
            if (selectSdkInteraction != null)
            {
                if (!selectSdkInteraction.Proceed)
                {
                    var asdkItem = productInfoControllers.FirstOrDefault(pic => pic.SoftwareItem.GenericName == "ASDK")
                        ?.SoftwareItem;
                    if (asdkItem is AndroidSoftwareItem androidSoftwareItem)
                    {
                        if (!selectSdkInteraction.AvailableSdks.Any(item => item.Selected))
                        {
                            selectSdkInteraction.AvailableSdks
                                .First(item => item.IsDefault).Selected = true;
                        }

                        selectSdkInteraction.Proceed = true;
                        androidSoftwareItem.UserInteractionComplete(selectSdkInteraction);
                        androidSoftwareItem.CalculateDownloadSize();

                        androidSoftwareItem.NeedsUpdate();
                    }
                }

                AndroidSdkInstance selectedSdkInstance = selectSdkInteraction.AvailableSdks.First(item => item.Selected);
                Log.Info("Resetting IDE's Android SDK location to '{0}'", selectedSdkInstance.Path);
                AndroidSdk.SetPreferredAndroidSdkPath(selectedSdkInstance.Path);
            }

            return hasSomethingToInstallOrUpdate;
        }
    }

}
