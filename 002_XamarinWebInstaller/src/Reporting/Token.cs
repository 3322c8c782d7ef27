/*
 * Builds and reads short report tags. Generate draws twelve random bytes and a scramble byte.
 * ToString renders them as 26 hex digits with two dashes, generating them first if needed. Parse
 * reads the scramble byte from the first two digits, reorders four six-digit blocks by it and
 * hashes the result into TokenHash.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer.Reporting {
	public class Token {
		const int TOKEN_LENGTH = 12;
		byte [] tagBytes;
		byte scrambleOrder;

		public string TokenHash { get; private set; }
		public string OriginalToken { get; private set; }

		static readonly Tuple<int, int> [] scrambles = new Tuple<int, int> [] {
			new Tuple<int, int> (0, 6),
			new Tuple<int, int> (6, 6),
			new Tuple<int, int> (12, 6),
			new Tuple<int, int> (18, 6),
		};

		static readonly int [][] scrambleOrders = new int [][] {
			new int [] { 0, 1, 2, 3 },
			new int [] { 3, 2, 1, 0 },
			new int [] { 2, 3, 0, 1 },
			new int [] { 1, 3, 2, 0 },
		};

		public void Generate ()
		{
			tagBytes = new byte [TOKEN_LENGTH];
			var order = new byte [1];
			using (var rng = RandomNumberGenerator.Create ()) {
				rng.GetBytes (tagBytes);
				rng.GetBytes (order);
			}
			// The modulo keeps the value in 0 to 254, and only its low two bits later choose a
			// reorder pattern.
			scrambleOrder = (byte) (order [0] % 255);
		}

		public bool Parse (string token)
		{
			var valid_length = 26;
			if (string.IsNullOrEmpty (token))
				return false;

			var tokenClean = token.Replace ("-", string.Empty).Trim ();
			if (tokenClean.Length != valid_length)
				return false;

			OriginalToken = token;

			// OriginalToken is already set at this point, so it keeps the input even when this hex
			// check fails.
			if (!byte.TryParse (tokenClean.Substring (0, 2), NumberStyles.HexNumber, null, out scrambleOrder))
				return false;

			var buffer = new StringBuilder ();
			// Example: prefix 06 gives 6 & 3 = 2, so the blocks at offsets 12, 18, 0 and 6 are
			// joined in that order, and digits 24 and 25 are not read.
			var scrambleOrderSet = scrambleOrders [scrambleOrder & 3];
			foreach (var item in scrambleOrderSet) {
				var scramble = scrambles [item];
				buffer.Append (tokenClean.Substring (scramble.Item1, scramble.Item2));
			}

			TokenHash = MonoGetHashCode (buffer.ToString ()).ToString ("x8");
			return true;
		}

		public override string ToString ()
		{
			if (tagBytes == null || tagBytes.Length == 0)
				Generate ();
			return TagToString (tagBytes);
		}

		string TagToString (byte [] tagBytes)
		{
			if (tagBytes == null || tagBytes.Length == 0)
				return string.Empty;

			var builder = new StringBuilder ();
			builder.Append (scrambleOrder.ToString ("x2"));
			for (int i = 0; i < tagBytes.Length; i++) {
				var @byte = tagBytes [i];
				builder.Append (@byte.ToString ("x2"));
				// Together with the two-digit prefix, this yields groups of 14, 8 and 4 hex
				// digits.
				if (i == 5 || i == 9)
					builder.Append ('-');
			}
			return builder.ToString ();
		}

		/// <summary>
		/// Computes h = h * 31 + char over the string, two chars per pass with an odd last char
		/// added after the loop. For "ab" this is 97 * 31 + 98 = 3105, and empty input gives 0.
		/// </summary>
		public unsafe int MonoGetHashCode (string s)
		{
		    if (string.IsNullOrEmpty (s))
				return 0;

		    int length = s.Length;
		    fixed (char *s2 = s) {
			char *c = s2, end = s2 + length - 1;

			int h = 0;

			for (/**/; c < end; c += 2) {
			    h = (h << 5) - h + *c;
			    h = (h << 5) - h + c [1];
			}

			end ++;
			if (c < end)
			    h = (h << 5) - h + *c;

			return h;
		    }
		}
	}
}
