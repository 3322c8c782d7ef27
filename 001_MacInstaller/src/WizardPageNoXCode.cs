/*
 * Custom view class for the Xcode prerequisites page. Its constructors call an empty Initialize
 * hook, and WizardPageNoXCodeController exposes it as its View.
 */
using System;

using AppKit;
using Foundation;
using Microsoft.VisualStudio.Mac.Shared.UserData;
using Xamarin.Web.Installer;
using static Xamarin.Web.Installer.Constants;
using Xamarin.Web.Installer.Reporting;

using Advocate.Xcode;
using Mono.Unix;

namespace MacInstaller
{
	public partial class WizardPageNoXCode : WizardPageBase
	{
		public WizardPageNoXCode (IntPtr handle) : base(handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public WizardPageNoXCode (NSCoder coder) : base(coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}
	}
}
