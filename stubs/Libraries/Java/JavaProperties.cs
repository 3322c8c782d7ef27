// Replacement of the outside Java .properties library (small working stand-in): reads and writes key=value files as Java does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Kajabity.Tools.Java
{
	public class JavaProperties : Dictionary<string, string>
	{
		public string GetProperty (string key)
		{
			return GetProperty (key, null);
		}

		public string GetProperty (string key, string defaultValue)
		{
			return TryGetValue (key, out string value) ? value : defaultValue;
		}

		public void SetProperty (string key, string value)
		{
			this [key] = value;
		}

		/// <summary>
		/// Reads ISO-8859-1 text: comment lines start with '#' or '!', a line ending in an odd number of
		/// backslashes continues on the next, the key ends at the first unescaped '=', ':' or white space,
		/// and \t \n \r \f \uXXXX escapes are decoded.
		/// </summary>
		public void Load (Stream stream)
		{
			var reader = new StreamReader (stream, Encoding.Latin1);
			string line;
			while ((line = reader.ReadLine ()) != null) {
				line = line.TrimStart (' ', '\t', '\f');
				if (line.Length == 0 || line [0] == '#' || line [0] == '!')
					continue;
				while (EndsWithContinuation (line)) {
					string next = reader.ReadLine ();
					line = line.Substring (0, line.Length - 1) + (next ?? "").TrimStart (' ', '\t', '\f');
					if (next == null)
						break;
				}
				Parse (line);
			}
		}

		static bool EndsWithContinuation (string line)
		{
			int n = 0;
			for (int i = line.Length - 1; i >= 0 && line [i] == '\\'; i--)
				n++;
			return n % 2 == 1;
		}

		void Parse (string line)
		{
			int i = 0;
			while (i < line.Length && !IsKeyEnd (line [i])) {
				if (line [i] == '\\')
					i++;
				i++;
			}
			string key = Unescape (line.Substring (0, Math.Min (i, line.Length)));
			while (i < line.Length && (line [i] == ' ' || line [i] == '\t' || line [i] == '\f'))
				i++;
			if (i < line.Length && (line [i] == '=' || line [i] == ':'))
				i++;
			while (i < line.Length && (line [i] == ' ' || line [i] == '\t' || line [i] == '\f'))
				i++;
			this [key] = Unescape (line.Substring (i));
		}

		static bool IsKeyEnd (char c)
		{
			return c == '=' || c == ':' || c == ' ' || c == '\t' || c == '\f';
		}

		static string Unescape (string s)
		{
			var sb = new StringBuilder (s.Length);
			for (int i = 0; i < s.Length; i++) {
				char c = s [i];
				if (c != '\\' || i + 1 >= s.Length) {
					sb.Append (c);
					continue;
				}
				c = s [++i];
				switch (c) {
				case 't': sb.Append ('\t'); break;
				case 'n': sb.Append ('\n'); break;
				case 'r': sb.Append ('\r'); break;
				case 'f': sb.Append ('\f'); break;
				case 'u':
					if (i + 4 < s.Length && Int32.TryParse (s.Substring (i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code)) {
						sb.Append ((char) code);
						i += 4;
					} else
						sb.Append ('u');
					break;
				default: sb.Append (c); break;
				}
			}
			return sb.ToString ();
		}

		/// <summary>
		/// Writes every entry as key=value in ISO-8859-1, escaping what Load would read differently, after
		/// an optional comment line.
		/// </summary>
		public void Store (Stream stream, string comments)
		{
			var writer = new StreamWriter (stream, Encoding.Latin1);
			if (comments != null)
				writer.WriteLine ("#" + comments);
			foreach (KeyValuePair<string, string> kvp in this)
				writer.WriteLine (Escape (kvp.Key, true) + "=" + Escape (kvp.Value ?? "", false));
			writer.Flush ();
		}

		static string Escape (string s, bool isKey)
		{
			var sb = new StringBuilder ();
			for (int i = 0; i < s.Length; i++) {
				char c = s [i];
				switch (c) {
				case '\\': sb.Append ("\\\\"); break;
				case '\t': sb.Append ("\\t"); break;
				case '\n': sb.Append ("\\n"); break;
				case '\r': sb.Append ("\\r"); break;
				case '\f': sb.Append ("\\f"); break;
				case '=': case ':': case '#': case '!':
					sb.Append ('\\').Append (c); break;
				case ' ':
					sb.Append (isKey || i == 0 ? "\\ " : " "); break;
				default:
					if (c < 0x20 || c > 0x7e)
						sb.Append ("\\u").Append (((int) c).ToString ("x4"));
					else
						sb.Append (c);
					break;
				}
			}
			return sb.ToString ();
		}
	}
}
