/*
 * A wizard page view that hands mouse handling to its controller once one is assigned. Until a
 * controller is set, it keeps the base view's first-mouse answer.
 */
using System;

using Foundation;
using AppKit;
using Xamarin.Web.Installer;

namespace MacInstaller
{
    [Register ("WizardPageIntroduction")]
    public class WizardPageIntroduction : WizardPageBase
    {
        public WizardPageIntroduction(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public WizardPageIntroduction(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        internal WizardPageIntroductionController Controller
        {
            get;
            set;
        }

        void Initialize()
        {
        }

        public override bool AcceptsFirstMouse(NSEvent theEvent)
        {
            if (Controller != null)
                return Controller.AcceptsFirstMouse(theEvent);
            return base.AcceptsFirstMouse(theEvent);
        }

        /// <summary>
        /// With no controller the mouse-up is dropped, not passed on to the base view.
        /// </summary>
        public override void MouseUp(NSEvent theEvent)
        {
            if (Controller != null)
                Controller.MouseUp(theEvent);
        }

        void ReleaseDesignerOutlets()
        {
        }
    }
}
