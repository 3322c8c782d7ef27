/*
 * Backs the product selection page's view. After creation from a native handle or a coder, if the
 * view holds exactly one subview, that subview is moved to the view's origin.
 */
using System;
using CoreGraphics;
using Foundation;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;
using AppKit;

namespace MacInstaller
{
	[Register ("WizardPageProductSelection")]
	public class WizardPageProductSelection : WizardPageBase
	{
		public WizardPageProductSelection (IntPtr handle) : base (handle)
		{
            Initialize();
		}
		
        [Export("initWithCoder:")]
        public WizardPageProductSelection(NSCoder coder) : base(coder)
		{
            Initialize();
		}

		void Initialize ()
		{
			if (Subviews.Length == 1) {
        		Subviews[0].SetFrameOrigin (new CGPoint (0f, 0f));
      		}
		}
		
        private void ReleaseDesignerOutlets()
        {
        }
	}
}
