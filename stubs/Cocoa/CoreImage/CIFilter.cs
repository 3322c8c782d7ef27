// Stand-in of the macOS CoreImage framework (plain replacement): filters hold their parameters; nothing is drawn.
using Foundation;

namespace CoreImage
{
	public class CIFilter : NSObject
	{
	}

	// Saturation, brightness and contrast adjustment.
	public class CIColorControls : CIFilter
	{
		public float Saturation { get; set; } = 1;
		public float Brightness { get; set; }
		public float Contrast { get; set; } = 1;
	}
}
