/*
 * A UIView that asks its LayoutManager to lay out again each time its frame is assigned, after the
 * new frame is stored.
 */
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using UIKit;

namespace VALMEBEX.IceLink.WebRTC
{
    internal class LayoutContainer
        : UIView
    {
        /// <summary>
        /// May be null; the Frame setter then only stores the frame.
        /// </summary>
        private LayoutManager LayoutManager;

        public LayoutContainer(LayoutManager layoutManager)
        {
            LayoutManager = layoutManager;
        }
        public LayoutContainer(LayoutManager layoutManager, NSCoder coder) : base(coder)
        {
            LayoutManager = layoutManager;
        }
        public LayoutContainer(LayoutManager layoutManager, CGRect frame) : base(frame)
        {
            LayoutManager = layoutManager;
        }

        public override CGRect Frame
        {
            get { return base.Frame; }
            set
            {
                base.Frame = value;
                // DoLayout runs after base.Frame is set, so the layout runs against the updated
                // frame.
                if (LayoutManager != null) LayoutManager.DoLayout();
            }
        }
    }
}
