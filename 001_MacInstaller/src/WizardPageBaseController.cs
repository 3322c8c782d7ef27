/*
 * Provides the base view controller for installer wizard pages. Each page carries a kind, bullet
 * text and title set through Initialize, and an owner window controller attached by AddedToOwner
 * and cleared by RemovedFromOwner. The navigation hooks here are empty or return defaults (true,
 * Unknown) for subclasses to override. After the nib loads, AwakeFromNib strips the box styling.
 * EnableXcodeWarningIfNeeded records the Xcode requirement in the shared installation state and
 * asks the owner to enable the missing-Xcode prerequisites page.
 */
using System;

using Foundation;
using AppKit;
using CoreGraphics;
using System.Threading.Tasks;

using Xamarin.Web.Installer;

namespace MacInstaller {
	[Register ("WizardPageBaseController")]
	public class WizardPageBaseController : NSViewController {
		#region Constructors

		public WizardPageBaseController (IntPtr handle) : base (handle)
		{
			// These constructors give the page the Unknown kind and "Unknown" bullet text; the
			// nib/bundle constructor does not, so its PageTitle and BulletText stay null until a
			// subclass calls Initialize.
			Initialize (WizardPages.Unknown, "Unknown", null);
		}

		[Export ("initWithCoder:")]
		public WizardPageBaseController (NSCoder coder) : base (coder)
		{
			Initialize (WizardPages.Unknown, "Unknown", null);
		}
		
		public WizardPageBaseController (string nibName, NSBundle bundle) : base (nibName, bundle)
		{
		}
		
		public WizardPageBaseController () : base ()
		{
			Initialize (WizardPages.Unknown, "Unknown", null);
		}

		#endregion

		#region Properties

		public WizardPages PageKind { get; protected set; }

		public string BulletText { get; protected set; }

		public string PageTitle { get; protected set; }

		public bool IsHidden { get; set; }

		/// Some pages should be taken out of the page-by-page regular flow
		/// of `SelectNextPage`/`SelectPrevPage` functions. Such pages
		/// should have this property set to `true`.
		public bool OutOfSequence { get; protected set; }

		public MainWindowController Owner { get; private set; }

		/// <summary>
		/// Hides the base View with a cast, so the view loaded from the nib must be a
		/// WizardPageBase or this getter throws.
		/// </summary>
		public new WizardPageBase View {
			get { return (WizardPageBase) base.View; }
		}

		#endregion

		#region NSObject overrides

		/// <summary>
		/// A null title or bullet text becomes an empty string, so the properties are never null
		/// once this has run.
		/// </summary>
		protected virtual void Initialize (WizardPages kind, string bulletText, string pageTitle)
		{
			PageTitle = pageTitle ?? string.Empty;
			BulletText = bulletText ?? string.Empty;
			PageKind = kind;
		}
		
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			
			// WizardPage's view - NSBoxCustomView - wants to be just a
			// pretty box around a content view. The reason? No idea. Zero
			// it all out in order to to have a content view be just the
			// view, without all the silliness.
			View.ContentViewMargins = new CGSize (0, 0);
			View.BorderType = 0;
			View.BorderWidth = 0;
			// The frame is set through key-value coding to the view's own bounds, making the
			// content view fill the page now that margins and border are zero.
			View.ContentView.SetValueForKey (NSObject.FromObject (View.Bounds), new NSString ("frame"));
		}
		#endregion

		#region Public interface

		public virtual void AddedToOwner (MainWindowController owner)
		{
			// RemovedFromOwner ignores its argument and always clears Owner.
			if (owner == null)
				throw new ArgumentNullException ("owner");

			Owner = owner;
		}

		public virtual void RemovedFromOwner (MainWindowController owner)
		{
			Owner = null;
		}

		public virtual void Activated (bool returningFromErrorPage)
		{
		}

		public virtual void Deactivated ()
		{
		}

		public virtual void BeforeContinue ()
		{
		}

		public virtual bool CanContinue()
		{
			return true;
		}

		public virtual void BeforeGoBack ()
		{
		}

		/// <summary>
		/// Returns page kind to move to when user clicks Continue.
		/// </summary>
		/// <returns>Page kind to move to, or Unknown to stay put.</returns>
		/// <remarks>
		/// If value of `OutOfSequence` property is `true`, returning anything
		/// other than `Unknown` has no effect - the controller is expected to
		/// go out of the regular flow and transition to the desired page when the
		/// time comes.
		/// </remarks>
		public virtual WizardPages SelectNextPage()
		{
			return WizardPages.Unknown;
		}

		/// <summary>
		/// Returns page kind to move to when user clicks Back button.
		/// </summary>
		/// <returns>Page to move to, or Uknown to stay put.</returns>
		/// <remarks>If value of `OutOfSequence` property is `true`, returning
		/// anything other than `Unknown` has no effect - the controller is
		/// expected to go out of the regular flow and transition to the
		/// desired page when the time comes.
		/// </remarks>
		public virtual WizardPages SelectPreviousPage()
		{
			return WizardPages.Unknown;
		}

		protected async Task EnableXcodeWarningIfNeeded()
		{
			var iis = InstallationState.Instance;
			// The result is stored on the shared installation state before it is checked, so it is
			// recorded even when no page gets enabled.
			iis.XcodeRequirement = await Utilities.IsXcodeRequired();

			if (InstallationState.Instance.XcodeRequirement == XcodeRequirementStatus.NotRequired) {
				Log.Debug ("Xcode installed, no need to remind.");
				return;
			}

			Log.Debug ("Xcode not found, need to remind");
			// If the page has no owner yet, nothing is enabled, but the requirement stays
			// recorded.
			Owner?.EnablePage (WizardPages.PrerequisitesNoXCode);
		}

		#endregion
	}


}
