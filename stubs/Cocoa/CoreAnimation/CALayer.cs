// Stand-in of the macOS CoreAnimation framework (plain replacement, renders nothing): layers keep their properties.
using CoreGraphics;
using Foundation;

namespace CoreAnimation
{
	public class CALayer : NSObject
	{
		public CGRect Bounds { get; set; }
		public CGRect Frame { get; set; }
		public CGColor BackgroundColor { get; set; }
		public CGColor BorderColor { get; set; }
		public nfloat BorderWidth { get; set; }
		public nfloat CornerRadius { get; set; }
		public float Opacity { get; set; } = 1;
		public bool MasksToBounds { get; set; }
		public CALayer Mask { get; set; }
		public bool Hidden { get; set; }
		public CoreImage.CIFilter [] Filters { get; set; }
	}
}
