/*
 * Shows a vertical list of "• " labels, one per wizard page kind, stacked down from the top edge.
 * Add places each new label under the last visible subview. Show and Hide only flag a reflow,
 * which DrawRect carries out by restacking visible subviews in order so hidden ones leave no gap.
 * MakeDefault moves the bold style to one bullet at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AppKit;
using CoreGraphics;
using Foundation;

using Xamarin.Web.Installer;

namespace MacInstaller
{
	[Register ("BulletListView")]
	public class BulletListView : NSView
	{
		const float DEFAULT_VERTICAL_SPACE = 5.0f;

		sealed class Bullet
		{
			public NSTextField Label;
			public bool Visible;
			public bool Current;
		}

		/// <summary>
		/// One bullet per kind; a second Add for the same kind changes nothing.
		/// </summary>
		Dictionary<WizardPages, Bullet> bulletsByKind;
		/// <summary>
		/// Set by SetHidden, cleared once Reflow has restacked.
		/// </summary>
		bool reflowRequired;
		/// <summary>
		/// The bullet drawn bold; MakeDefault unbolds it before choosing another.
		/// </summary>
		Bullet defaultBullet;

		public BulletListView (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public BulletListView (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		public float VerticalSpace {
			get;
			set;
		}

		void Initialize ()
		{
			VerticalSpace = DEFAULT_VERTICAL_SPACE;
			bulletsByKind = new Dictionary <WizardPages, Bullet> ();
		}

		/// <summary>
		/// Unknown kind or empty text throws. isDone draws the text white, otherwise light grey.
		/// </summary>
		public void Add (WizardPages kind, string text, bool isVisible = true, bool isCurrent = false, bool isDone = false)
		{
			if (kind == WizardPages.Unknown)
				throw new ArgumentException ("kind");
			if (String.IsNullOrEmpty (text))
				throw new ArgumentException ("text");
			if (bulletsByKind.ContainsKey (kind))
				return;
			
			var font = NSFont.SystemFontOfSize (14.0f);
			var label = new NSTextField {
				StringValue = "• " + text,
				Editable = false,
				Bordered = false,
				DrawsBackground = false,
				Hidden = !isVisible,
				Font = font,
				TextColor = isDone ? NSColor.White : NSColor.LightGray,
			};
			var bullet = new Bullet {
				Label = label,
				Visible = isVisible,
				Current = isCurrent
			};

			bullet.Label.SetBold (isCurrent);
			if (isCurrent)
				defaultBullet = bullet;

			NSView previous;
			if (Subviews != null && Subviews.Length > 0)
				previous = Subviews.LastOrDefault (v => !v.Hidden);
			else
				previous = null;
			
			// Positioned before AddSubview, so the lookup above found the previous label, not this
			// one.
			PositionBullet (bullet.Label, previous);
			bulletsByKind[kind] = bullet;
			AddSubview (bullet.Label);
		}

		/// <summary>
		/// Kinds never added are ignored; the old default loses bold but keeps its color.
		/// </summary>
		public void MakeDefault (WizardPages kind)
		{
			if (bulletsByKind.Count == 0)
				return;

			Bullet bullet;
			if (!bulletsByKind.TryGetValue(kind, out bullet) || bullet == null)
				return;

			if (defaultBullet != null)
				defaultBullet.Label.SetBold (false);

			bullet.Label.TextColor = NSColor.White;
			bullet.Label.SetBold (true);
			defaultBullet = bullet;

			NeedsDisplay = true;
		}

		public void Show (WizardPages kind)
		{
			SetHidden (kind, false);
		}

		public void Hide (WizardPages kind)
		{
			SetHidden (kind, true);
		}

		void SetHidden (WizardPages kind, bool hidden)
		{
			if (kind == WizardPages.Unknown)
				throw new ArgumentException ("kind");

			Bullet bullet;
			if (!bulletsByKind.TryGetValue(kind, out bullet) || bullet == null)
				return;
			
			bullet.Label.Hidden = hidden;
			reflowRequired = true;

			NeedsDisplay = true;
		}

		/// <summary>
		/// With a reference view the label takes its frame moved down by its height plus
		/// VerticalSpace; e.g. Y 100, height 20, space 5 gives Y 75. Without one it fills the top
		/// strip at full width with the measured text height.
		/// </summary>
		void PositionBullet (NSTextField label, NSView relativeTo)
		{
			if (label == null)
				return;
			
			CGRect frame;

			if (relativeTo != null) {
				frame = relativeTo.Frame;
				frame.Y -= VerticalSpace + relativeTo.Frame.Height;
			} else {
				var str = new NSString (label.StringValue);
				var attrs = NSDictionary.FromObjectAndKey (label.Font, NSStringAttributeKey.Font);
				CGSize size = str.StringSize (attrs);
				
				frame = new CGRect (0.0f, Frame.Height - size.Height, Frame.Width, size.Height);
			}

			label.Frame = frame;
		}

		void Reflow ()
		{
			var views = Subviews;
			if (views == null || views.Length == 0)
				return;

			NSView previous = null;
			for (int i = 0; i < views.Length; i++) {
				var v = views [i];

				if (v.Hidden)
					continue;

				// A subview that is not a text field is not moved but still becomes the reference
				// for the next one.
				var label = v as NSTextField;
				
				PositionBullet (label, previous);
				previous = v;
			}

			reflowRequired = false;
		}

		/// <summary>
		/// Restacking here batches several Show and Hide calls into one pass before drawing.
		/// </summary>
		public override void DrawRect (CGRect dirtyRect)
		{
			if (reflowRequired)
				Reflow ();

			base.DrawRect (dirtyRect);
		}
	}
}
