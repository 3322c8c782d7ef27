namespace MacInstaller
{
    using Foundation;
    using AppKit;

    [Register("ProductInfo")]
    public class ProductInfo : NSView
    {
        public ProductInfo(System.IntPtr handle) : base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public ProductInfo(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        internal ProductInfoController Controller { get; set; }

        private void Initialize()
        {
        }

        public override bool AcceptsFirstMouse(NSEvent theEvent)
        {
            if (Controller != null)
                return Controller.AcceptsFirstMouse(theEvent);
            return base.AcceptsFirstMouse(theEvent);
        }
        
        public override void MouseUp (NSEvent theEvent)
        {
            if (Controller != null)
                Controller.MouseUp (theEvent);
        }
        
        private void ReleaseDesignerOutlets()
        {
        }
    }
}
