/*
 * Stacks product rows top to bottom inside a parent view, with section headings between groups.
 * ArrangeProductList keeps only controllers whose item has one of a fixed set of generic names and
 * orders them by UIOrder or by a caller's comparison. It then passes them to LayoutTopLevelItems,
 * starting 16 points in from the left and 16 below the parent's top. LayoutTopLevelItems adds each
 * row to the parent and inserts a heading row after the IDE row and after the last platform row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Installer.AndroidSDK;
using Xamarin.AndroidTools;
using CoreGraphics;
using AppKit;
using Foundation;
using Xamarin.Installer.Common;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;
using Mono.Unix;
using Microsoft.VisualStudio.Telemetry;

namespace MacInstaller
{
    public abstract class WizardPageProductListController : WizardPageBaseController
    {
        public WizardPageProductListController(IntPtr handle) : base(handle)
        {
        }

        [Export("initWithCoder:")]
        public WizardPageProductListController(NSCoder coder) : base(coder)
        {
        }

        public WizardPageProductListController(string nibName, NSBundle bundle) : base(nibName, bundle)
        {
        }

        /// <summary>
        /// A null list throws, but an empty list returns before parent is checked, so an empty list
        /// with a null parent is accepted without error. Controllers whose generic name is outside
        /// the fixed set are never added to parent.
        /// </summary>
        protected void ArrangeProductList(List<ProductInfoController> productInfoControllers, NSView parent, Comparison<ProductInfoController> comparison = null)
        {
            if (productInfoControllers == null)
            {
                throw new ArgumentNullException(nameof(productInfoControllers));
            }

            if (productInfoControllers.Count == 0)
            {
                return;
            }

            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }

            List<string> topLevelItems = new List<string>()
            {
                "MonoDevelop",
                "VisualStudioMac",
                "XAndroid",
                "XIOS",
                "XAMMAC",
                "DotNetCore20",
                "XInspector"
            };
            

            // List of top level items in controls
            var topLevelItemControllers = productInfoControllers
                .Where(controller => topLevelItems.Contains(controller.SoftwareItem.GenericName)).ToList();

            if (comparison == null)
            {
                // Sorts ascending by UIOrder. For orders 3 and 1 the difference is 2, which is
                // positive, so the item with order 1 is placed first.
                topLevelItemControllers?.Sort((p1, p2) => p1.SoftwareItem.UIOrder - p2.SoftwareItem.UIOrder);
            }
            else
            {
                topLevelItemControllers?.Sort(comparison);
            }

            var yOffset = parent.Frame.Height - 16;
            var xOffset = (nfloat)16f;
            if (topLevelItemControllers != null && topLevelItemControllers.Count > 0)
                LayoutTopLevelItems(topLevelItemControllers, parent, ref xOffset, ref yOffset);
        }

        void SetVisibility(List<ProductInfoController> controllers, bool shown)
        {
            foreach (var c in controllers)
                c.View.Hidden = !shown;
        }
        
        /// <summary>
        /// startX and startY are copied into locals and never written back, so the caller's offsets
        /// stay as they were.
        /// </summary>
        internal void LayoutTopLevelItems(List<ProductInfoController> controllers, NSView parent, ref nfloat startX, ref nfloat startY)
        {
            var xOffset = startX;
            var yOffset = startY;
            // The Tools heading follows this row: DotNetCore20 when any controller has that name,
            // otherwise XAMMAC.
            string lastPlatformName = controllers.Any(item => item.SoftwareItem.GenericName == "DotNetCore20")
                ? "DotNetCore20"
                : "XAMMAC";
            controllers.ForEach(controller =>
            {
                // The offset drops by the row's height before the frame is set, so each origin is
                // the row's lower edge. With a parent 500 high, y starts at 484 and a 40-high
                // first row gets origin 444.
                yOffset -= controller.View.Frame.Height;
                controller.View.Frame = new CGRect(xOffset, yOffset, controller.View.Frame.Width,
                    controller.View.Frame.Height);
                parent.AddSubview(controller.View);

                if (controller.SoftwareItem.GenericName == "MonoDevelop" ||
                    controller.SoftwareItem.GenericName == "VisualStudioMac" ||
                    controller.SoftwareItem.GenericName == lastPlatformName)
                {
                    string delimiter = controller.SoftwareItem.GenericName == "MonoDevelop" ||
                                       controller.SoftwareItem.GenericName == "VisualStudioMac"
                        ? Catalog.GetString("Platforms")
                        : Catalog.GetString("Tools");

                    // A fresh heading is created each time and placed directly below the row just
                    // laid out, moving the offset down by its own height.
                    var delimiterController = new ProductInfoDelimiterController {Text = delimiter};
                    yOffset -= delimiterController.View.Frame.Height;
                    delimiterController.View.Frame = new CGRect(xOffset, yOffset, delimiterController.View.Frame.Width,
                        delimiterController.View.Frame.Height);
                    parent.AddSubview(delimiterController.View);
                }
            });
        }
    }
}
