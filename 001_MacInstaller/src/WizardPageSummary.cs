/*
 * Backs the summary page's view. Both constructors call an Initialize that does nothing, and
 * ReleaseDesignerOutlets has no outlets to release.
 */
using System;
using Foundation;

namespace MacInstaller
{
	[Register ("WizardPageSummary")]
	public class WizardPageSummary : WizardPageBase
	{
		public WizardPageSummary (IntPtr handle) : base (handle)
		{
            Initialize();
        }
		
        [Export("initWithCoder:")]
        public WizardPageSummary(NSCoder coder) : base(coder)
		{
            Initialize();
        }

		void Initialize ()
        {
        }
		
        private void ReleaseDesignerOutlets()
        {
        }
    }
}
