// Stand-in of the macOS CoreGraphics framework (plain replacement): colors and drawing contexts that draw nothing.
namespace CoreGraphics
{
	public class CGColor
	{
		public CGColor (nfloat red, nfloat green, nfloat blue, nfloat alpha)
		{
			Components = new nfloat [] { red, green, blue, alpha };
		}

		public nfloat [] Components { get; }
		public nfloat Alpha => Components [3];
	}

	public class CGContext
	{
	}
}
