// Replacement of the outside library's XML helpers (Xamarin.Installer.Common).
//
// Reads typed values from manifest elements: a child element's inner text, an attribute, or the
// text of the first element an XPath selects. The out forms report false when the value is
// missing, empty or does not parse, leaving the default in the out argument.
//
using System;
using System.Globalization;
using System.Xml;

namespace Xamarin.Installer.Common
{
	public static class XmlElementExtensions
	{
		public static string GetChildValue (this XmlElement element, string name)
		{
			return (element? [name])?.InnerText?.Trim ();
		}

		public static bool GetChildValue<T> (this XmlElement element, string name, out T value)
		{
			return TryParse (GetChildValue (element, name), out value);
		}

		public static bool GetAttributeValue<T> (this XmlElement element, string name, out T value)
		{
			XmlAttribute attr = element?.Attributes [name];
			return TryParse (attr?.Value?.Trim (), out value);
		}

		public static string SelectSingleElementValue (this XmlElement element, string xpath)
		{
			return (element?.SelectSingleNode (xpath) as XmlElement)?.InnerText?.Trim ();
		}

		static bool TryParse<T> (string text, out T value)
		{
			value = default (T);
			if (String.IsNullOrEmpty (text))
				return false;

			try {
				value = (T) Convert.ChangeType (text, typeof (T), CultureInfo.InvariantCulture);
				return true;
			} catch (FormatException) {
			} catch (InvalidCastException) {
			} catch (OverflowException) {
			}
			return false;
		}
	}
}
