// Stand-in of the macOS Foundation framework (plain replacement): strings, ranges and attributed strings.
using System;
using CoreGraphics;

namespace Foundation
{
	public struct NSRange
	{
		public nint Location, Length;

		public NSRange (nint start, nint len) { Location = start; Length = len; }

		public override string ToString () => $"[Location={Location}, Length={Length}]";
	}

	public class NSString : NSObject
	{
		readonly string value;

		public NSString () : this (string.Empty) { }
		public NSString (string str) { value = str ?? string.Empty; }

		protected virtual string Text => value;
		public nint Length => Text.Length;

		// Measures one unbroken line per text line: 0.6 em per character, 1.2 em per line, with the point
		// size of the attributes' font ("NSFont", 13 when absent).
		public CGSize StringSize (NSDictionary attributes)
		{
			double size = 13;
			var font = attributes? [NSAttributedString.FontAttributeName];
			var pointSize = font?.GetType ().GetProperty ("PointSize")?.GetValue (font);
			if (pointSize is nfloat n)
				size = n;
			else if (pointSize != null)
				size = Convert.ToDouble (pointSize);
			var lines = Text.Split ('\n');
			var widest = 0;
			foreach (var line in lines)
				widest = Math.Max (widest, line.Length);
			return new CGSize ((nfloat) (widest * size * 0.6), (nfloat) (lines.Length * size * 1.2));
		}

		public override string ToString () => Text;
		public override bool Equals (object obj) => obj is NSString s && s.Text == Text;
		public override int GetHashCode () => Text.GetHashCode ();

		public static implicit operator string (NSString str) => str?.Text;
		public static explicit operator NSString (string str) => str == null ? null : new NSString (str);
	}

	// The editable text of a mutable attributed string: changes go to that string.
	public class NSMutableString : NSString
	{
		readonly NSMutableAttributedString owner;

		internal NSMutableString (NSMutableAttributedString owner) { this.owner = owner; }

		protected override string Text => owner.Value;

		public void SetString (NSString str) => owner.Replace (new NSRange (0, owner.Length), str?.ToString () ?? string.Empty);
	}

	// Text only: attributes (fonts, colors, paragraph styles, links) only affect drawing, which the stand-in does not do.
	public class NSAttributedString : NSObject
	{
		// Attribute names shared with AppKit's NSStringAttributeKey (compared by value).
		public static readonly NSString FontAttributeName = new NSString ("NSFont");
		public static readonly NSString ForegroundColorAttributeName = new NSString ("NSColor");
		public static readonly NSString ParagraphStyleAttributeName = new NSString ("NSParagraphStyle");

		protected string text;

		public NSAttributedString () : this (string.Empty) { }
		public NSAttributedString (string str) { text = str ?? string.Empty; }
		public NSAttributedString (string str, NSDictionary attributes) : this (str) { Attributes = attributes; }
		// AppKit's form: font and foreground color (an NSFont and an NSColor).
		public NSAttributedString (string str, NSObject font = null, NSObject foregroundColor = null) : this (str)
		{
			var attributes = new NSMutableDictionary ();
			if (font != null)
				attributes [FontAttributeName] = font;
			if (foregroundColor != null)
				attributes [ForegroundColorAttributeName] = foregroundColor;
			Attributes = attributes;
		}
		public NSAttributedString (NSAttributedString other) : this (other?.text) { Attributes = other?.Attributes; }

		// The attributes of the whole string (those given at creation; later ones only affect drawing).
		internal NSDictionary Attributes { get; set; }

		public string Value => text;
		public nint Length => text.Length;

		public override string ToString () => text;
	}

	public class NSMutableAttributedString : NSAttributedString
	{
		public NSMutableAttributedString () { }
		public NSMutableAttributedString (string str) : base (str) { }
		public NSMutableAttributedString (NSAttributedString other) : base (other) { }

		public NSMutableString MutableString => new NSMutableString (this);

		// Called after every change of the text (NSTextStorage uses it to redraw).
		protected virtual void TextChanged () { }

		public void Append (NSAttributedString str)
		{
			if (text.Length == 0 && Attributes == null)
				Attributes = str?.Attributes;
			text += str?.Value;
			TextChanged ();
		}

		public void Replace (NSRange range, string newValue)
		{
			Check (range);
			text = text.Substring (0, (int) range.Location) + newValue + text.Substring ((int) (range.Location + range.Length));
			TextChanged ();
		}

		public void SetString (NSAttributedString attrString)
		{
			text = attrString?.Value ?? string.Empty;
			TextChanged ();
		}

		public void AddAttribute (NSString attributeName, NSObject value, NSRange range) => Check (range);

		void Check (NSRange range)
		{
			if (range.Location < 0 || range.Length < 0 || range.Location + range.Length > text.Length)
				throw new ArgumentOutOfRangeException (nameof (range), $"{range} out of bounds; string length {text.Length}");
		}
	}
}
