// Stand-in of the macOS AppKit framework (plain replacement, renders nothing): fonts, colors, images, cursors and drawing.
using System;
using System.IO;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	[Flags]
	public enum NSFontTraitMask : ulong
	{
		Italic = 1,
		Bold = 2,
		Unbold = 4,
		NonStandardCharacterSet = 8,
		Narrow = 0x10,
		Expanded = 0x20,
		Condensed = 0x40,
		SmallCaps = 0x80,
		Poster = 0x100,
		Compressed = 0x200,
		FixedPitch = 0x400,
		Unitalic = 0x1000000,
	}

	public static class NSFontWeight
	{
		public const double UltraLight = -0.8, Thin = -0.6, Light = -0.4, Regular = 0, Medium = 0.23, Semibold = 0.3, Bold = 0.4, Heavy = 0.56, Black = 0.62;
	}

	// A font is its name, point size and traits.
	public class NSFont : NSObject
	{
		public NSFont (string fontName, nfloat pointSize, NSFontTraitMask traits = 0)
		{
			FontName = fontName;
			PointSize = pointSize;
			Traits = traits;
		}

		public string FontName { get; }
		public nfloat PointSize { get; }
		public NSFontTraitMask Traits { get; }

		public static nfloat SystemFontSize => 13;
		public static nfloat SmallSystemFontSize => 11;
		public static nfloat LabelFontSize => 10;

		public static NSFont SystemFontOfSize (nfloat fontSize) => new NSFont (".AppleSystemUIFont", fontSize);
		/// <summary>
		/// Semibold and heavier weights give the Bold trait and lighter weights a plain font,
		/// unlike AppKit, which returns a font of the requested weight.
		/// </summary>
		public static NSFont SystemFontOfSize (nfloat fontSize, double weight) =>
			new NSFont (".AppleSystemUIFont", fontSize, weight >= NSFontWeight.Semibold ? NSFontTraitMask.Bold : 0);
		public static NSFont BoldSystemFontOfSize (nfloat fontSize) => new NSFont (".AppleSystemUIFont", fontSize, NSFontTraitMask.Bold);
		/// <summary>
		/// Any non-empty name gives a font here, unlike AppKit, which returns null when no
		/// installed font has that name.
		/// </summary>
		public static NSFont FromFontName (string fontName, nfloat fontSize) => string.IsNullOrEmpty (fontName) ? null : new NSFont (fontName, fontSize);

		public override string ToString () => $"{FontName} {PointSize}pt";
	}

	public class NSFontManager : NSObject
	{
		public static NSFontManager SharedFontManager { get; } = new NSFontManager ();

		public NSFont ConvertFont (NSFont font, NSFontTraitMask trait) =>
			font == null ? null : new NSFont (font.FontName, font.PointSize, font.Traits | trait);

		public NSFont ConvertFontToNotHaveTrait (NSFont font, NSFontTraitMask trait) =>
			font == null ? null : new NSFont (font.FontName, font.PointSize, font.Traits & ~trait);
	}

	// A color is its red, green, blue and alpha components (0 to 1).
	public class NSColor : NSObject
	{
		public NSColor (nfloat red, nfloat green, nfloat blue, nfloat alpha)
		{
			RedComponent = red;
			GreenComponent = green;
			BlueComponent = blue;
			AlphaComponent = alpha;
		}

		public nfloat RedComponent { get; }
		public nfloat GreenComponent { get; }
		public nfloat BlueComponent { get; }
		public nfloat AlphaComponent { get; }
		public CGColor CGColor => new CGColor (RedComponent, GreenComponent, BlueComponent, AlphaComponent);

		public static NSColor FromRgb (nfloat red, nfloat green, nfloat blue) => FromRgba (red, green, blue, 1);
		public static NSColor FromRgb (int red, int green, int blue) => FromRgba (red / 255.0f, green / 255.0f, blue / 255.0f, 1);
		public static NSColor FromRgba (nfloat red, nfloat green, nfloat blue, nfloat alpha) => new NSColor (red, green, blue, alpha);
		public static NSColor FromDeviceRgba (nfloat red, nfloat green, nfloat blue, nfloat alpha) => new NSColor (red, green, blue, alpha);

		public static NSColor Black => new NSColor (0, 0, 0, 1);
		public static NSColor White => new NSColor (1, 1, 1, 1);
		public static NSColor Red => new NSColor (1, 0, 0, 1);
		public static NSColor LightGray => new NSColor (2 / 3.0f, 2 / 3.0f, 2 / 3.0f, 1);
		public static NSColor Gray => new NSColor (0.5f, 0.5f, 0.5f, 1);
		public static NSColor Clear => new NSColor (0, 0, 0, 0);
		public static NSColor LabelColor => Black;
		public static NSColor SecondaryLabelColor => new NSColor (0, 0, 0, 0.5f);
		public static NSColor ControlText => Black;

		public NSColor ColorWithAlphaComponent (nfloat alpha) => new NSColor (RedComponent, GreenComponent, BlueComponent, alpha);

		// Drawing is not done; the fill color is only remembered by the graphics context.
		public void SetFill () { }
		public void Set () { }

		public override string ToString () => $"rgba({RedComponent}, {GreenComponent}, {BlueComponent}, {AlphaComponent})";
	}

	// An image knows the file it came from (if any); pixels are never read.
	public class NSImage : NSObject
	{
		public NSImage () { }
		public NSImage (string fileName)
		{
			FileName = fileName;
			Name = Path.GetFileNameWithoutExtension (fileName);
		}
		public NSImage (CGSize size) { Size = size; }

		public string FileName { get; }
		public string Name { get; set; }
		public CGSize Size { get; set; }

		// Named images are image files of that name next to the program.
		public static NSImage ImageNamed (string name)
		{
			if (string.IsNullOrEmpty (name))
				return null;
			var path = NSBundle.MainBundle.PathForImageResource (name);
			return path != null ? new NSImage (path) : null;
		}

		public override string ToString () => Name ?? "image";
	}

	public class NSCursor : NSObject
	{
		NSCursor (string name) { Name = name; }

		public string Name { get; }

		public static NSCursor ArrowCursor { get; } = new NSCursor ("arrow");
		public static NSCursor PointingHandCursor { get; } = new NSCursor ("pointingHand");
		public static NSCursor IBeamCursor { get; } = new NSCursor ("IBeam");

		public static NSCursor CurrentCursor { get; private set; } = ArrowCursor;

		public void Set () => CurrentCursor = this;
		public void Push () => Set ();
		/// <summary>
		/// Pop always goes back to the arrow, unlike AppKit, which restores the cursor below it on
		/// the cursor stack.
		/// </summary>
		public static void Pop () => CurrentCursor = ArrowCursor;
	}

	public class NSBezierPath : NSObject
	{
		/// <summary>
		/// Nothing is filled or stroked, unlike AppKit, which paints the rectangle in the current
		/// graphics context.
		/// </summary>
		public static void FillRect (CGRect rect) { }
		public static void StrokeRect (CGRect rect) { }
	}

	public class NSGraphicsContext : NSObject
	{
		/// <summary>
		/// One shared context always exists here, unlike AppKit, where the current context is null
		/// outside drawing.
		/// </summary>
		public static NSGraphicsContext CurrentContext { get; } = new NSGraphicsContext ();

		public CGContext GraphicsPort { get; } = new CGContext ();
		public CGContext CGContext => GraphicsPort;
	}
}
