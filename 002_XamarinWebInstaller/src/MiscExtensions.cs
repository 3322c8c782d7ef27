/*
 * Extension helpers used across the Mac installer: null-tolerant text encoding, image lookup with
 * fallback, guarded countdown counters, version and enum parsing, Unix file-type tests on stat
 * results, and AppKit font, size and attributed-string helpers. Most helpers return a neutral
 * value instead of failing on null or empty input. The hyperlink helper rewrites angle-bracket
 * markup into clickable text, and SizeForWidth measures wrapped text through a temporary AppKit
 * layout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Threading;

using AppKit;

using CoreGraphics;

using Foundation;

using Mono.Unix.Native;

using Xamarin.Web.Installer.Reporting;

namespace Xamarin.Web.Installer
{
	public static class MiscExtensions
	{
		/// <summary>
		/// Non-greedy, so each match stops at the first closing bracket and two tags in one message
		/// match one at a time.
		/// </summary>
		const string linkMessageFormat = @"<(.*?)>";

		/// <summary>
		/// Null or empty input is returned as it is, and the same holds for the three helpers
		/// below.
		/// </summary>
		public static string UrlEncode (this string str)
		{
			if (String.IsNullOrEmpty (str))
				return str;

			return WebUtility.UrlEncode (str);
		}

		public static string HtmlEncode (this string str)
		{
			if (String.IsNullOrEmpty (str))
				return str;

			return WebUtility.HtmlEncode (str);
		}

		public static string UrlDecode (this string str)
		{
			if (String.IsNullOrEmpty (str))
				return str;

			return WebUtility.UrlDecode (str);
		}

		public static string HtmlDecode (this string str)
		{
			if (String.IsNullOrEmpty (str))
				return str;

			return WebUtility.HtmlDecode (str);
		}
		
		/// <summary>
		/// A typed native accessor wins over ImageObject. Null is returned only for a null resource
		/// or a null accessor image, and any other miss throws.
		/// </summary>
		public static TImage GetNativeImage <TImage> (this IImageResource res) where TImage: class
		{
			if (res == null)
				return null;
			
			var acc = res as INativeImageResource <TImage>;
			if (acc != null)
				return acc.Image;

			var ret = res.ImageObject as TImage;
			if (ret == null)
				throw new InvalidOperationException (String.Format ("Image resource is not of native type '{0}'", typeof (TImage)));
			return ret;
		}
		
		public static TImage GetNativeImage <TImage> (this IImageResource res, string fallbackResourceName) where TImage: class
		{
			// The fallback loads only when the first lookup returns null. A resource of the wrong
			// type throws before the fallback is reached.
			return GetFallbackIfNeeded <TImage> (GetNativeImage <TImage> (res), fallbackResourceName);
		}
		
		static TImage GetFallbackIfNeeded <TImage> (TImage img, string fallbackResourceName) where TImage: class
		{
			if (img != null || String.IsNullOrEmpty (fallbackResourceName))
				return img;

			return GetNativeImage <TImage> (Utilities.ImageResourceProvider.Load (fallbackResourceName));
		}
		
		/// <summary>
		/// AddCount throws once the event is set, so a set or null event is skipped.
		/// </summary>
		public static void SafeIncrement (this CountdownEvent cev)
		{
			if (cev == null || cev.IsSet)
				return;

			cev.AddCount (1);
		}
		
		/// <summary>
		/// Signal throws if the count would drop below zero, so this stops at zero instead.
		/// </summary>
		public static void SafeDecrement (this CountdownEvent cev)
		{
			if (cev == null || cev.IsSet || cev.CurrentCount <= 0)
				return;
			
			cev.Signal ();
		}

		public static ReadOnlyCollection <T> AsReadOnly <T> (this SynchronizedCollection <T> collection)
		{
			// Wraps the collection without copying it, so later changes to the source show
			// through.
			return new ReadOnlyCollection <T> (collection);
		}

		/// <summary>
		/// "1.2" parses directly. A bare number such as "5" fails Version.TryParse, so it is
		/// retried as "5.0.0". Null, blank or unparsable text gives 0.0.0.0.
		/// </summary>
		public static Version AsVersion (this string v)
		{
			string potential = (v ?? string.Empty).Trim ();
			Version ret;

			if (!string.IsNullOrEmpty (potential)) {
				if (Version.TryParse (potential, out ret))
					return ret;

				int iv;
				if (Int32.TryParse (potential, out iv)) {
					if (Version.TryParse (potential + ".0.0", out ret))
						return ret;
				}
			}

			return new Version (0, 0, 0, 0);
		}

		public static string RenderForUser (this Version v)
		{
			if (v == null)
				return "0.0.0";

			// Components that are not set come back as -1 and are shown as 0, and the revision is
			// dropped. For example, "1.2" renders as "1.2.0".
			return String.Format ("{0}.{1}.{2}", v.Major == -1 ? 0 : v.Major, v.Minor == -1 ? 0 : v.Minor, v.Build == -1 ? 0 : v.Build);
		}

		public static string AsString <T> (this T enumValue) where T : struct
		{
			if (!typeof (T).IsEnum)
				throw new InvalidCastException ("An enum is required here.");

			// The enum value must fit in a short, or Convert.ChangeType throws.
			short sv = (short) Convert.ChangeType (enumValue, typeof (short));
			return sv.ToString ();
		}

		public static T AsEnumValue <T> (this string status, T defaultValue) where T: struct
		{ 
			if (!typeof (T).IsEnum)
				throw new InvalidCastException ("An enum is required here.");

			long rv;
			if (!Int64.TryParse (status, out rv))
				return defaultValue;

			Type underlyingType = Enum.GetUnderlyingType (typeof (T));
			// The number is converted to the enum's own underlying type so that IsDefined accepts
			// it. Text that isn't a number, or a number with no defined member, returns
			// defaultValue.
			object v = Convert.ChangeType (rv, underlyingType);
			if (!Enum.IsDefined (typeof (T), v))
				return defaultValue;

			return (T) Enum.ToObject (typeof (T), v);
		}

		public static InstallationStatus AsInstallationStatus (this short status)
		{
			if (!Enum.IsDefined (typeof (InstallationStatus), status))
				return InstallationStatus.InvalidStatus;
			return (InstallationStatus) status;
		}

		public static LogErrorLevel AsLogErrorLevel (this short level)
		{
			if (!Enum.IsDefined (typeof (LogErrorLevel), level))
				return LogErrorLevel.Info;
			return (LogErrorLevel) level;
		}

		public static string RemovePostfix (this string original, string postfix)
		{
			// Cuts at the last case-insensitive match and also drops anything after it.
			// "Setup.DMG" with ".dmg" gives "Setup", "a.dmg.bak" gives "a", and no match keeps the
			// whole string.
			int idx = original.LastIndexOf (postfix, StringComparison.CurrentCultureIgnoreCase);

			return original.Substring (0, idx > -1 ? idx : (original.Length));
		}

		#region Mono.Unix.Native.Stat Extensions

		static bool FileModeSet (Mono.Unix.Native.Stat sbuf, FilePermissions mode)
		{
			// File types are multi-bit codes under S_IFMT, not single flags, so the masked value
			// must equal the code exactly. A bitwise test would mistake a symlink for a regular
			// file, since their codes share bits.
			return (sbuf.st_mode & FilePermissions.S_IFMT) == mode;
		}

		public static bool IsSymlink (this Mono.Unix.Native.Stat sbuf)
		{
			return FileModeSet (sbuf, FilePermissions.S_IFLNK);
		}

		public static bool IsDirectory (this Stat sbuf)
		{
			return FileModeSet (sbuf, FilePermissions.S_IFDIR);
		}

		public static bool IsCharacterDevice (this Stat sbuf)
		{
			return FileModeSet (sbuf, FilePermissions.S_IFCHR);
		}

		public static bool IsBlockDevice (this Stat sbuf)
		{
			return FileModeSet (sbuf, FilePermissions.S_IFBLK);
		}

		public static bool IsRegularFile (this Stat sbuf)
		{
			return FileModeSet (sbuf, FilePermissions.S_IFREG);
		}

		public static bool IsFIFO (this Stat sbuf)
		{
			return FileModeSet (sbuf, FilePermissions.S_IFIFO);
		}

		public static bool IsSocket (this Stat sbuf)
		{
			return FileModeSet (sbuf, FilePermissions.S_IFSOCK);
		}
		#endregion
		#region Mac UI extensions

		/// <summary>
		/// Adds or removes the bold trait through the shared font manager.
		/// </summary>
		public static NSFont SetBold (this NSFont font, bool bold = true)
		{
			if (font == null)
				return null;

			if (bold)
				return NSFontManager.SharedFontManager.ConvertFont (font, NSFontTraitMask.Bold);

			return NSFontManager.SharedFontManager.ConvertFontToNotHaveTrait (font, NSFontTraitMask.Bold);
		}

		public static void SetBold (this NSControl control, bool bold = true)
		{
			if (control == null)
				return;

			var f = SetBold (control.Font, bold);
			if (f == null) {
				Log.Error ("Could not make control font bold.");
				return;
			}

			control.Font = f;
		}

		public static CGSize GetRenderSize (this NSTextField label)
		{
			if (label == null)
				return new CGSize (0, 0);

			return GetRenderSize (label.StringValue, label.Font);
		}

		/// <summary>
		/// Measures the text as one unbroken line in the given font. Empty text measures 0 by 0.
		/// </summary>
		public static CGSize GetRenderSize (this string text, NSFont font)
		{
			if (string.IsNullOrEmpty (text))
				return new CGSize (0, 0);

			var t = new NSString (text);
			var attributes = NSDictionary.FromObjectAndKey (font, NSStringAttributeKey.Font);

			return t.StringSize (attributes);
		}

		public static NSMutableAttributedString GetAttributedStringWithHyperlinks (this NSAttributedString message)
		{
			List <NSUrl> links = null;
			return GetAttributedStringWithHyperlinks (message, ref links);
		}

		public static NSMutableAttributedString GetAttributedStringWithHyperlinks (this NSAttributedString message, ref List <NSUrl> links)
		{
			// Any list passed in is replaced. The method returns the found links in the order
			// their tags appear.
			links = new List <NSUrl> ();
			var messageString = new NSMutableAttributedString (message);

			while (true) {
				// Each pass searches the edited string again from the start, so positions stay
				// correct after earlier tags shrink the text.
				var match = System.Text.RegularExpressions.Regex.Match (messageString.Value, linkMessageFormat);
				if (!match.Success)
					break;

				MacLinkString link = new MacLinkString (match.Value);

				// Replace entire markup tag with just display part
				var replaceRange = new NSRange (match.Index, link.Original.Length);
				messageString.Replace (replaceRange, link.Display);

				if (link.Link != null) {
					links.Add (link.Link);

					// The link covers only the display text that replaced the tag, starting where
					// the tag began.
					var range = new NSRange (replaceRange.Location, link.Display.Length);
					messageString.AddAttribute (NSStringAttributeKey.Link, link.Link, range);
				}
			}
			return messageString;
		}

		public static NSAttributedString GetStyledString (this string str, NSColor color, NSFont font, int indent = 0)
		{
			var dict = new NSMutableDictionary ();
			dict.Add (NSStringAttributeKey.Font, font);
			dict.Add (NSStringAttributeKey.ForegroundColor, color);

			if (indent > 0) {
				// Each indent level is 8 points, applied to the first and later lines alike. For
				// example, indent 2 gives 16.
				nfloat pixIndent = indent * 8;
				var pg = new NSMutableParagraphStyle ();

				pg.FirstLineHeadIndent = pixIndent;
				pg.HeadIndent = pixIndent;

				dict.Add (NSStringAttributeKey.ParagraphStyle, pg);
			}

			return new NSAttributedString (str, NSDictionary.FromDictionary (dict));
		}

		public static CGSize SizeForWidth (this NSAttributedString attributedString, float width, float height)
		{
			var rangeSize = CGSize.Empty;
			var constraintSize = new CGSize (width, height);

			// The container sets the wrap width and maximum height used for measuring.
			var textContainer = new NSTextContainer (constraintSize);
			var textStorage = new NSTextStorage (attributedString);
			var layoutManager = new NSLayoutManager ();

			layoutManager.AddTextContainer (textContainer);
			textStorage.AddLayoutManager (layoutManager);

			layoutManager.HyphenationFactor = 0;

			var defaultTypesetterBehavior = NSTypesetter.DefaultTypesetterBehavior;

			if (defaultTypesetterBehavior != NSTypesetterBehavior.Latest) {
				layoutManager.TypesetterBehavior = defaultTypesetterBehavior;
			}

			// Asking for the glyph range forces layout, so the used rectangle read next is filled
			// in.
			layoutManager.GlyphRangeForBoundingRect (new CGRect (0, 0, constraintSize.Width, constraintSize.Height), textContainer);
			rangeSize = layoutManager.GetUsedRectForTextContainer (textContainer).Size;

			var lastLineFragmentRect = layoutManager.ExtraLineFragmentRect;
			var lastLineFragmentSize = lastLineFragmentRect.Size;
			// The extra line fragment is the empty line AppKit adds after a trailing newline, and
			// its height is removed from the result.
			if (lastLineFragmentSize.Height > 0) {
				rangeSize.Height -= lastLineFragmentSize.Height;
			}

			return rangeSize;
		}


		public static IImageResource GetImageResource (this string name)
		{
			var ret = Utilities.ImageResourceProvider.Load (name);
			// Falls back to "missingimage_step" when the named image or its object is missing. The
			// fallback itself may still be null.
			if (ret == null || ret.ImageObject == null)
				ret = Utilities.ImageResourceProvider.Load ("missingimage_step");

			return ret;
		}
		#endregion
	}
}
