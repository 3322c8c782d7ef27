// Stand-in of the macOS CoreGraphics framework (plain replacement): the native float and the point, size and rectangle structs.
using System;
using System.Globalization;

#pragma warning disable CS8981 // nfloat keeps the platform's lower-case name

namespace CoreGraphics
{
	// The platform's native-width float (a double here): implicit from float and smaller, implicit to double.
	public readonly struct nfloat : IEquatable<nfloat>
	{
		/// <summary>
		/// The value is always a double here, whatever the process. On the platform, nfloat is a
		/// float in 32-bit processes.
		/// </summary>
		readonly double v;

		public nfloat (double value) { v = value; }

		public static implicit operator nfloat (float value) => new nfloat (value);
		public static explicit operator nfloat (double value) => new nfloat (value);
		public static implicit operator double (nfloat value) => value.v;
		public static explicit operator float (nfloat value) => (float) value.v;

		public static nfloat operator + (nfloat a, nfloat b) => new nfloat (a.v + b.v);
		public static nfloat operator - (nfloat a, nfloat b) => new nfloat (a.v - b.v);
		public static nfloat operator * (nfloat a, nfloat b) => new nfloat (a.v * b.v);
		public static nfloat operator / (nfloat a, nfloat b) => new nfloat (a.v / b.v);
		public static nfloat operator - (nfloat a) => new nfloat (-a.v);
		public static nfloat operator ++ (nfloat a) => new nfloat (a.v + 1);
		public static nfloat operator -- (nfloat a) => new nfloat (a.v - 1);
		public static bool operator == (nfloat a, nfloat b) => a.v == b.v;
		public static bool operator != (nfloat a, nfloat b) => a.v != b.v;
		public static bool operator < (nfloat a, nfloat b) => a.v < b.v;
		public static bool operator > (nfloat a, nfloat b) => a.v > b.v;
		public static bool operator <= (nfloat a, nfloat b) => a.v <= b.v;
		public static bool operator >= (nfloat a, nfloat b) => a.v >= b.v;

		public bool Equals (nfloat other) => v.Equals (other.v);
		public override bool Equals (object obj) => obj is nfloat n && Equals (n);
		public override int GetHashCode () => v.GetHashCode ();
		public override string ToString () => v.ToString (CultureInfo.InvariantCulture);
	}

	public struct CGPoint
	{
		public nfloat X, Y;

		public CGPoint (nfloat x, nfloat y) { X = x; Y = y; }

		public override string ToString () => $"{{{X}, {Y}}}";
	}

	public struct CGSize
	{
		public nfloat Width, Height;

		public CGSize (nfloat width, nfloat height) { Width = width; Height = height; }

		public static readonly CGSize Empty;
		public override string ToString () => $"{{{Width}, {Height}}}";
	}

	public struct CGRect
	{
		public CGPoint Location;
		public CGSize Size;

		public CGRect (nfloat x, nfloat y, nfloat width, nfloat height)
		{
			Location = new CGPoint (x, y);
			Size = new CGSize (width, height);
		}

		public nfloat X { get => Location.X; set => Location.X = value; }
		public nfloat Y { get => Location.Y; set => Location.Y = value; }
		public nfloat Width { get => Size.Width; set => Size.Width = value; }
		public nfloat Height { get => Size.Height; set => Size.Height = value; }
		public nfloat Right => X + Width;

		public nfloat GetMinY () => Y;
		public bool Contains (CGPoint point) => point.X >= X && point.X < X + Width && point.Y >= Y && point.Y < Y + Height;
		public nfloat GetMaxX () => X + Width;

		public override string ToString () => $"{{{Location}, {Size}}}";
	}
}
