/*
 * Rotates a fixed set of four slides inside the container and swaps in a single error slide on
 * request. Construction adds all four as subviews, leaves only the first visible, and starts a
 * ten-second timer. Each tick fades the current slide out and the next one in on the main thread.
 * Hovering a slide calls PauseSwitching and ResumeSwitching. Showing the error slide stops the
 * timer and clears the subviews, and hiding it rebuilds the slides and starts again from the
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

using Foundation;
using AppKit;
using Xamarin.Web.Installer;

using WebInstaller = Xamarin.Web.Installer.Installer;

namespace MacInstaller
{
	[Register ("ProductSlidesController")]
	public class ProductSlidesController : NSViewController
	{
		/// <summary>
		/// A list copy of the items passed at construction; it stays null for controllers made
		/// through the other constructors.
		/// </summary>
		public List<WebInstaller.ISoftwareItem> SoftwareItems { get; }

		Timer switchTimer;

		int SWITCH_INTERVAL = 10 * 1000; // 10 seconds

		/// <summary>
		/// Index into View.Subviews of the slide now shown, so the subview order must match the
		/// order in which the slides were added.
		/// </summary>
		int currentSlideIndex = 0;

		List<ProductSlideController> productSlideControllers = new List<ProductSlideController> ();

		/// <summary>
		/// Created once and reused each time the error slide is shown.
		/// </summary>
		ProductSlideController errorSlideController = new ProductSlideController (ProductSlideController.ErrorSlide);

		public bool IsOnErrorSlide { get; private set; } = false;

		#region Constructors

		// Called when created from unmanaged code
		public ProductSlidesController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public ProductSlidesController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Call to load from the XIB/NIB file
		public ProductSlidesController () : base ("ProductSlides", NSBundle.MainBundle)
		{
			Initialize ();
		}

		// Call to load from the XIB/NIB file
		public ProductSlidesController (IEnumerable<WebInstaller.ISoftwareItem> sis) : this ()
		{
			if (sis == null) {
				throw new ArgumentNullException (nameof (sis));
			}

			SoftwareItems = sis.ToList ();

			PopulateSubviewsFromProducts ();
			StartSlidesSwitching ();
		}

		#endregion
		
		public ProductSlides View {
			get { return (ProductSlides)base.View; }
		}
		
		// Shared initialization code
		void Initialize ()
		{
		}

		// This code will run when the view is fully instantiated from the main NIB that we have told it to load (in the constructor above),
		// and all of the objects in the constructor have been associated with their outlets.
		public override void AwakeFromNib ()
		{
			View.Controller = this;
		}

		void ClearSubviews ()
		{
			// lets remove any subviews that are there now
			foreach (var subview in View.Subviews) {
				subview.RemoveFromSuperview ();
			}
		}

		void PopulateSubviewsFromProducts ()
		{
			productSlideControllers.Clear ();

			// Pre-place a slide for everything we want to show,
			// then fade the appropriate slide as we want. This means when there's a network glitch
			// we don't have to repopulate all the slides and have consistency to what's shown already

			productSlideControllers.Add (new ProductSlideController (new ProductSlideController.SlideModel ("VisualStudioMac")));
			// The order of the list is the rotation order: Visual Studio, .NET Core, Xamarin, then
			// Unity.
			productSlideControllers.Add (new ProductSlideController (new ProductSlideController.SlideModel ("DotNetCore20")));

			productSlideControllers.Add (new ProductSlideController (ProductSlideController.XamarinSlide));
			productSlideControllers.Add (new ProductSlideController (ProductSlideController.UnitySlide));

			foreach (var psc in productSlideControllers) {
				View.AddSubview (psc.View);
			}

			currentSlideIndex = 0;

			// Every slide except the first is hidden and faded to zero alpha at once, so a later
			// FadeIn animates it from fully transparent.
			foreach (var v in View.Subviews.Skip (1)) {
				v.Hidden = true;
				((ProductSlide)v).Controller.FadeOut (true);
			}
		}

		void StartSlidesSwitching ()
		{
			// If we only have one item to display we don't need to do slide switching
			if (productSlideControllers.Count > 1) {
				// AutoReset makes the timer fire every interval until it is stopped.
				switchTimer = new Timer {
					Interval = SWITCH_INTERVAL,
					AutoReset = true,
				};
				// System.Timers raises Elapsed on a thread-pool thread, so the handler switches to
				// the main thread before it touches any views.
				switchTimer.Elapsed += (obj, args) => {
					RunOnMainThread (() => {
						// We may disable the timer, but we still get messages if we've already queued one up
						if (!switchTimer.Enabled) {
							return;
						}

						((ProductSlide)View.Subviews[currentSlideIndex]).Controller.FadeOut ();
						// Wraps around: with four slides the index goes 0, 1, 2, 3 and then back
						// to 0.
						currentSlideIndex++;
						if (currentSlideIndex > View.Subviews.Count () - 1) {
							currentSlideIndex = 0;
						}
						((ProductSlide)View.Subviews[currentSlideIndex]).Controller.FadeIn ();
					});
				};
				switchTimer.Start ();
			}
		}

		public void ShowErrorSlide ()
		{
			// Repeated calls do nothing while the error slide is already shown.
			if (IsOnErrorSlide) {
				return;
			}
			IsOnErrorSlide = true;
			StopTimer ();

			ClearSubviews ();

			// The error slide becomes the only subview, so no rotation slide stays underneath it.
			View.AddSubview (errorSlideController.View);
		}

		public void HideErrorSlide ()
		{
			if (!IsOnErrorSlide) {
				return;
			}
			IsOnErrorSlide = false;

			ClearSubviews ();

			// Rebuilding sets currentSlideIndex back to 0, so rotation restarts at the first
			// slide.
			PopulateSubviewsFromProducts ();
			StartSlidesSwitching ();
		}

		public void PauseSwitching ()
		{
			// Hovering has no effect on timing while the error slide is up, because its timer is
			// already stopped.
			if (IsOnErrorSlide) {
				return;
			}

			StopTimer ();
		}

		public void ResumeSwitching ()
		{
			// Returns while the timer is running or the error slide is shown; otherwise
			// StartSlidesSwitching creates and starts a new timer.
			if (switchTimer.Enabled || IsOnErrorSlide) {
				return;
			}

			StartSlidesSwitching ();
		}

		void StopTimer ()
		{
			// Also handles a timer that has not been created yet.
			if (switchTimer != null && switchTimer.Enabled) {
				switchTimer.Stop ();
			}
		}

		#region Thread trampolines

		void RunOnMainThread (Action code)
		{
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (() => {
					code.Invoke ();
				});
			}
		}

		#endregion
	}
}
