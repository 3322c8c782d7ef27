/*
 * Drives one promotional slide. It holds the slide's content model, fills the NIB outlets from it
 * when the view wakes, fades the view in or out on request, and opens the slide's link on a left
 * mouse-up. Content comes from a static model or from a model built from a product name. A
 * tracking area reports pointer entry and exit to the parent slides controller, which pauses and
 * resumes rotation. A background image set before the outlets exist is kept in a field and applied
 * in AwakeFromNib.
 */
using System;

using Foundation;
using CoreGraphics;
using AppKit;

using Xamarin.MacDev;
using Xamarin.Web.Installer;

using WebIns = Xamarin.Web.Installer;
using Mono.Unix;
using Constants = Xamarin.Web.Installer.Constants;

namespace MacInstaller
{
	[Register ("ProductSlideController")]
	public class ProductSlideController : NSViewController
	{
		/// <summary>
		/// Plain data for one slide; a model made with the empty constructor or an unknown name
		/// leaves text, image name and URL null, and TextIsDark stays false, so the slide uses
		/// light text and the light chevron.
		/// </summary>
		public class SlideModel
		{
			// we want an empty one when we create the error slide
			public SlideModel ()
			{
			}

			/// <summary>
			/// Uses the item's GenericName, so only the two names handled in the switch give the
			/// model any content.
			/// </summary>
			public SlideModel (WebIns.Installer.ISoftwareItem si) : this (si.GenericName)
			{
			}

			public SlideModel (string genericName)
			{
				// Only "VisualStudioMac" and "DotNetCore20" fill in fields; any other name falls
				// to default and leaves them all unset.
				switch (genericName) {
				case "VisualStudioMac":
					Header = "Visual Studio for Mac";
					Description = Catalog.GetString ("Find tutorials, samples, and documentation\nto help you start coding.");
					BackgroundImgName = "slide-vs";
					LinkText = Catalog.GetString ("Tour of the IDE");
					URL = new NSUrl (Constants.FWLink.VSMacTour);
					break;
				case "DotNetCore20":
					Header = Catalog.GetString ("Web apps and services with .NET Core");
					Description = Catalog.GetString ("Create web apps using ASP.NET Core and deploy them straight to Azure.");
					BackgroundImgName = "slide-dotnetcore";
					LinkText = Catalog.GetString ("Getting started");
					URL = new NSUrl (Constants.FWLink.ASPNetCore);
					break;
				default:
					break;
				}
			}

			public string Header { get; set; }
			public string Description { get; set; }
			public NSUrl URL { get; set; }
			public string LinkText { get; set; }
			public string BackgroundImgName { get; set; }
			public bool TextIsDark { get; set; }
		}

		// min font size we will allow when animating down from vertical overflow
		static float MIN_HEADER_FONT_SIZE = 15f;

		static string CHEVRON_IMG_NAME = "hero-chevron";
		static string DARK_CHEVRON_IMG_NAME = "hero-chevron-dark";

		static NSColor DARK_TEXT_COLOR = NSColor.Black;
		static NSColor LIGHT_TEXT_COLOR = NSColor.White;

		/// <summary>
		/// Set only by the constructors that take a model or a software item; AwakeFromNib,
		/// SetSlideFields and MouseUp all read it.
		/// </summary>
		SlideModel slideModel;
		/// <summary>
		/// Holds an image assigned through BackgroundImage before the Background outlet was
		/// connected, so AwakeFromNib can apply it.
		/// </summary>
		NSImage background;

		/// <summary>
		/// Shared model that the slides controller shows in place of the rotation; its link uses
		/// the support constant.
		/// </summary>
		public static SlideModel ErrorSlide = new SlideModel {
			Header = Catalog.GetString ("We're sorry about that"),
			Description = Catalog.GetString ("Retry if your connection is unstable, or contact\nus if you think the problem is on our side."),
			URL = new NSUrl (Constants.FWLink.Support),
			LinkText = Catalog.GetString ("Get Support"),
			BackgroundImgName = "slide-error",
		};

		/// <summary>
		/// A fixed model not built from a product name; the slides controller adds it to the
		/// rotation directly.
		/// </summary>
		public static SlideModel XamarinSlide = new SlideModel {
			Header = Catalog.GetString ("App Development with Xamarin"),
			Description = Catalog.GetString ("Integrated tooling to design, code, profile,\nand debug native mobile C# and F# apps."),
			URL = new NSUrl (Constants.FWLink.Documentation),
			LinkText = Catalog.GetString ("Xamarin Developer Center"),
			BackgroundImgName = "slide-xamarin",
		};

		public static SlideModel UnitySlide = new SlideModel {
			Header = Catalog.GetString ("Game development with Unity"),
			Description = Catalog.GetString ("Edit C# scripts with IntelliSense\nand debug your Unity games."),
			URL = new NSUrl (Constants.FWLink.UnityTools),
			LinkText = Catalog.GetString ("Getting started"),
			BackgroundImgName = "slide-unity",
		};

		#region Constructors

		// Called when created from unmanaged code
		public ProductSlideController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public ProductSlideController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Call to load from the XIB/NIB file
		public ProductSlideController () : base ("ProductSlide", NSBundle.MainBundle)
		{
			Initialize ();
		}

		// Call to load from the XIB/NIB file
		public ProductSlideController (SlideModel sm) : this ()
		{
			// A null model is rejected because AwakeFromNib, SetSlideFields and MouseUp all
			// dereference it.
			if (sm == null) {
				throw new ArgumentNullException (nameof (sm));
			}
			slideModel = sm;
		}

		public ProductSlideController (WebIns.Installer.ISoftwareItem si) : this (new SlideModel (si))
		{
		}

		#endregion

		/// <summary>
		/// The getter returns null until the outlet is connected, even when an image is waiting in
		/// the field. The setter moves to the main thread and then either stores the image for
		/// AwakeFromNib or writes it into the outlet.
		/// </summary>
		public NSImage BackgroundImage {
			get { return Background == null ? null : Background.Image; }
			set {
				RunOnMainThread (() => {
					if (Background == null) {
						this.background = value;
					} else {
						Background.Image = value;
					}
				});
			}
		}

		public string ID { get; set; }

		/// <summary>
		/// Casts the base view, so the NIB's root view must be a ProductSlide.
		/// </summary>
		public ProductSlide View {
			get { return (ProductSlide)base.View; }
		}

		// Shared initialization code
		void Initialize ()
		{
		}

		// This code will run when the view is fully instantiated from the main NIB that we have told it to load (in the constructor above),
		// and all of the objects in the constructor have been associated with their outlets.
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			// set the view's controller
			View.Controller = this;

			// background image
			if (this.background != null) {
				// Applies an image that was set through BackgroundImage before the outlet existed.
				Background.Image = this.background;
			}

			// Set up the chevron over top the text
			Chevron.Image = WebIns.MiscExtensions.GetImageResource (slideModel.TextIsDark ? DARK_CHEVRON_IMG_NAME : CHEVRON_IMG_NAME).GetNativeImage<NSImage> ();

			// Runs only after the outlets are connected, which the guard inside SetSlideFields
			// depends on.
			SetSlideFields ();
			// The tracking rectangle is fixed at the bounds the view has now; it does not follow
			// later size changes.
			CreateTrackingArea ();

			// We need to manually resize some controls in ViewDidLayout which get's called then the Bounds property changed,
			// so most times when this happens if set on the view each control would get resized on top of itself
			// Set this to true so the view doesn't change it's resizing mask
			View.WantsLayer = true;
		}

		bool RequiresWrapping (NSTextField textField)
		{
			CGSize max = textField.AttributedStringValue.SizeForWidth (float.MaxValue, float.MaxValue);
			CGSize width = textField.AttributedStringValue.SizeForWidth ((float)textField.Frame.Width, float.MaxValue);
			return width.Height > max.Height;
		}

		public override void ViewDidLayout () {
			base.ViewDidLayout ();

			// Fits the text again on every layout pass, because the wrapping and font-size
			// measurements depend on the current frame widths.
			ProductSlide.AdjustSlideText (Header, Description, DescriptionHeight, MIN_HEADER_FONT_SIZE);
		}

		/// <summary>
		/// With immediately set the fade lasts zero seconds; either way the completion handler
		/// hides the view once its alpha is zero, so the faded slide gets no pointer events.
		/// </summary>
		public void FadeOut (bool immediately = false)
		{
			NSAnimationContext.RunAnimation ((obj) => {
				obj.Duration = immediately ? 0 : 1;
				View.Animator.SetValueForKey (NSNumber.FromFloat (0.0f), new NSString ("alphaValue"));
			}, () => {
				View.Hidden = true;
			});
		}

		public void FadeIn ()
		{
			// Unhides the view first so the change of alpha from zero, where FadeOut left it, to
			// one is visible.
			View.Hidden = false;
			NSAnimationContext.RunAnimation ((obj) => {
				obj.Duration = 1;
				View.Animator.SetValueForKey (NSNumber.FromFloat (1.0f), new NSString ("alphaValue"));
			}, () => {
			});
		}

		void CreateTrackingArea ()
		{
			// The controller owns the area and receives the enter, exit and cursor events, and
			// only while the installer window is key.
			var opts = NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.CursorUpdate | NSTrackingAreaOptions.ActiveInKeyWindow;
			var trackingArea = new NSTrackingArea (View.Bounds, opts, this, null);
			View.AddTrackingArea (trackingArea);
		}

		public override void CursorUpdate (NSEvent theEvent)
		{
			// Turns on the pointing finger when hovering over the Link
			base.CursorUpdate (theEvent);
			View.AddCursorRect (View.Bounds, NSCursor.PointingHandCursor);
		}

		/// <summary>
		/// The superview cast requires the slide to sit directly in a ProductSlides view whose
		/// Controller is set.
		/// </summary>
		public override void MouseEntered (NSEvent theEvent)
		{
			// We want to pause the timer if we're showing the installing slide
			// If the user tries to click on it we don't want to switch away from under them mid-click
			base.MouseEntered (theEvent);
			((ProductSlides)View.Superview).Controller.PauseSwitching ();
		}

		public override void MouseExited (NSEvent theEvent)
		{
			// We're not over the slide anymore so resume slide switching
			base.MouseExited (theEvent);
			((ProductSlides)View.Superview).Controller.ResumeSwitching ();
		}

		// Set slide fields using the SlideField information
		public void SetSlideFields ()
		{
			// Does nothing while any of the three text outlets is unconnected.
			if (Header == null || Description == null || Link == null) {
				return;
			}

			Header.StringValue = slideModel.Header;
			Description.StringValue = slideModel.Description;

			// One colour, chosen from TextIsDark, is applied to the link, the description and the
			// header together.
			Link.TextColor = Description.TextColor = Header.TextColor = slideModel.TextIsDark ? DARK_TEXT_COLOR : LIGHT_TEXT_COLOR;

			// set the Link attributes (text and color)
			SetLink ();
			// Going through BackgroundImage makes the assignment on the main thread.
			BackgroundImage = WebIns.MiscExtensions.GetImageResource (slideModel.BackgroundImgName).GetNativeImage<NSImage> ();
		}

		void SetLink ()
		{
			Link.AllowsEditingTextAttributes = true;
			Link.Selectable = true;
			// The link text goes through Catalog.GetString again when it is displayed.
			Link.StringValue = Catalog.GetString (slideModel.LinkText);
		}

		public bool AcceptsFirstMouse (NSEvent theEvent)
		{
			// Always true, so the first click on an inactive window reaches the slide and its
			// link.
			return true;
		}

		public override void MouseUp (NSEvent theEvent)
		{
			// Only a left-button release opens the URL; a click anywhere on the slide acts as the
			// link, and NSWorkspace opens it in the user's default handler.
			if (theEvent.Type != NSEventType.LeftMouseUp) {
				return;
			}

			new NSWorkspace ().OpenUrl (slideModel.URL);
		}

		#region Thread trampolines

		/// <summary>
		/// Keeps the object from ThreadWrapper.Get alive around InvokeOnMainThread, which runs the
		/// code on the main thread and waits for it to finish.
		/// </summary>
		void RunOnMainThread (Action code)
		{
			using (WebIns.ThreadWrapper.Get ()) {
				InvokeOnMainThread (() => {
					code.Invoke ();
				});
			}
		}

		#endregion

		[Outlet]
		NSImageView Background { get; set; }

		[Outlet]
		NSImageView Chevron { get; set; }

		[Outlet]
		NSTextField Header { get; set; }

		[Outlet]
		NSTextField Description { get; set; }

		[Outlet]
		NSTextField Link { get; set; }

		/// <summary>
		/// The constraint whose constant AdjustSlideText rewrites to fit the description's measured
		/// height.
		/// </summary>
		[Outlet]
		NSLayoutConstraint DescriptionHeight { get; set; }

		/// <summary>
		/// Disposes each connected outlet and clears its property, skipping any that are null.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (Background != null) {
				Background.Dispose ();
				Background = null;
			}

			if (Chevron != null) {
				Chevron.Dispose ();
				Chevron = null;
			}

			if (Header != null) {
				Header.Dispose ();
				Header = null;
			}

			if (Description != null) {
				Description.Dispose ();
				Description = null;
			}

			if (Link != null) {
				Link.Dispose ();
				Link = null;
			}

			if (DescriptionHeight != null) {
				DescriptionHeight.Dispose ();
				DescriptionHeight = null;
			}
		}
	}
}
