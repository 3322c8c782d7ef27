// Stand-in of the macOS AppKit framework (plain replacement, renders nothing): text attributes, paragraph styles and text layout by character count.
using System;
using System.Collections.Generic;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public static class NSStringAttributeKey
	{
		public static NSString Font => NSAttributedString.FontAttributeName;
		public static NSString ForegroundColor => NSAttributedString.ForegroundColorAttributeName;
		public static NSString ParagraphStyle => NSAttributedString.ParagraphStyleAttributeName;
		public static NSString Link { get; } = new NSString ("NSLink");
	}

	public enum NSTextAlignment : ulong
	{
		Left = 0,
		Right = 1,
		Center = 2,
		Justified = 3,
		Natural = 4,
	}

	public enum NSLineBreakMode : ulong
	{
		ByWordWrapping = 0,
		CharWrapping = 1,
		Clipping = 2,
		TruncatingHead = 3,
		TruncatingTail = 4,
		TruncatingMiddle = 5,
	}

	/// <summary>
	/// Unlike AppKit, where NSParagraphStyle is read-only and only NSMutableParagraphStyle has
	/// setters, every property here can be set on the base class.
	/// </summary>
	public class NSParagraphStyle : NSObject
	{
		public nfloat FirstLineHeadIndent { get; set; }
		public nfloat HeadIndent { get; set; }
		public nfloat TailIndent { get; set; }
		public nfloat LineSpacing { get; set; }
		public nfloat ParagraphSpacing { get; set; }
		public nfloat LineHeightMultiple { get; set; }
		public NSTextAlignment Alignment { get; set; } = NSTextAlignment.Natural;
		public NSLineBreakMode LineBreakMode { get; set; }
	}

	public class NSMutableParagraphStyle : NSParagraphStyle
	{
	}

	public enum NSTypesetterBehavior : long
	{
		Latest = -1,
		Original = 0,
		Behavior_10_2_WithCompatibility = 1,
		Behavior_10_2 = 2,
		Behavior_10_3 = 3,
		Behavior_10_4 = 4,
	}

	public class NSTypesetter : NSObject
	{
		public static NSTypesetterBehavior DefaultTypesetterBehavior => NSTypesetterBehavior.Behavior_10_4;
	}

	// The text of a text view; every change is reported to its layout managers' owner (for the text screen).
	public class NSTextStorage : NSMutableAttributedString
	{
		readonly List<NSLayoutManager> layoutManagers = new List<NSLayoutManager> ();

		public NSTextStorage () { }
		public NSTextStorage (string str) : base (str) { }
		public NSTextStorage (NSAttributedString str) : base (str) { }

		internal Action Changed;

		public NSLayoutManager [] LayoutManagers => layoutManagers.ToArray ();

		public void AddLayoutManager (NSLayoutManager manager)
		{
			layoutManagers.Add (manager);
			manager.TextStorage = this;
		}

		/// <summary>
		/// This stub ignores the call; AppKit sets the alignment of the paragraphs covering the
		/// range.
		/// </summary>
		public void SetAlignment (NSTextAlignment alignment, NSRange range) { }

		protected override void TextChanged () => Changed?.Invoke ();
	}

	public class NSTextContainer : NSObject
	{
		public NSTextContainer () : this (new CGSize (1e7f, 1e7f)) { }
		public NSTextContainer (CGSize size) { Size = size; }

		public CGSize Size { get; set; }
		public nfloat LineFragmentPadding { get; set; } = 5;
		public bool WidthTracksTextView { get; set; }
	}

	// Lays text out in lines of 0.6 em per character and 1.2 em height, wrapping words at the container width.
	public class NSLayoutManager : NSObject
	{
		readonly List<NSTextContainer> containers = new List<NSTextContainer> ();
		CGRect used, extra;

		public NSTextStorage TextStorage { get; internal set; }
		public NSTextContainer [] TextContainers => containers.ToArray ();
		public float HyphenationFactor { get; set; }
		public NSTypesetterBehavior TypesetterBehavior { get; set; } = NSTypesetterBehavior.Latest;
		public CGRect ExtraLineFragmentRect => extra;

		public void AddTextContainer (NSTextContainer container) => containers.Add (container);

		/// <summary>
		/// This stub ignores the bounds and returns the whole text; AppKit returns only the glyphs
		/// that fall inside the rectangle.
		/// </summary>
		public NSRange GlyphRangeForBoundingRect (CGRect bounds, NSTextContainer container)
		{
			Layout (container);
			return new NSRange (0, TextStorage?.Length ?? 0);
		}

		public CGRect GetUsedRectForTextContainer (NSTextContainer container)
		{
			Layout (container);
			return used;
		}

		void Layout (NSTextContainer container)
		{
			var text = TextStorage?.Value ?? string.Empty;
			double size = FontSize (TextStorage);
			double charWidth = size * 0.6, lineHeight = size * 1.2;
			double width = Math.Max (charWidth, container.Size.Width - 2 * container.LineFragmentPadding);
			int perLine = Math.Max (1, (int) (width / charWidth));
			int lines = 0, widest = 0;
			var paragraphs = text.Split ('\n');
			// A trailing newline leaves an empty last paragraph: AppKit's extra line fragment.
			int count = text.EndsWith ("\n", StringComparison.Ordinal) ? paragraphs.Length - 1 : paragraphs.Length;
			for (int i = 0; i < count; i++) {
				foreach (var line in Wrap (paragraphs [i], perLine)) {
					lines++;
					widest = Math.Max (widest, line);
				}
			}
			double height = lines * lineHeight;
			bool hasExtra = text.Length == 0 || text.EndsWith ("\n", StringComparison.Ordinal);
			extra = hasExtra ? new CGRect (0, (nfloat) height, (nfloat) width, (nfloat) lineHeight) : new CGRect (0, 0, 0, 0);
			if (hasExtra)
				height += lineHeight;
			height = Math.Min (height, container.Size.Height);
			used = new CGRect (0, 0, (nfloat) (widest * charWidth + 2 * container.LineFragmentPadding), (nfloat) height);
		}

		// Lengths of the lines a paragraph wraps to, breaking between words where possible.
		static IEnumerable<int> Wrap (string paragraph, int perLine)
		{
			int start = 0;
			if (paragraph.Length == 0) {
				yield return 0;
				yield break;
			}
			while (start < paragraph.Length) {
				if (paragraph.Length - start <= perLine) {
					yield return paragraph.Length - start;
					yield break;
				}
				int cut = paragraph.LastIndexOf (' ', start + perLine, perLine);
				int end = cut > start ? cut : start + perLine;
				yield return end - start;
				start = cut > start ? end + 1 : end;
			}
		}

		internal static double FontSize (NSAttributedString str)
		{
			var font = str?.Attributes? [NSAttributedString.FontAttributeName] as NSFont;
			return font != null ? (double) font.PointSize : 12;
		}
	}
}
