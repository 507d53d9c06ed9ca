/*
 * Turns the native camera capturer's delegate callbacks into managed events: captured frames plus
 * five log levels. AVCaptureProvider subscribes in Initialize, assigns this object as the
 * capturer's delegate, and detaches it in Destroy. Each callback reads its event into a local
 * before testing it, so the null check and the call see the same value.
 */
using Foundation;
using FM.Video;
using UIKit;

namespace VALMEBEX.IceLink.WebRTC
{
    internal class CocoaVideoCaptureDelegate
        : FMVideoCapturerDelegate
    {
        public CocoaVideoCaptureDelegate()
            : base()
        {
        }

        public event CocoaVideoBufferCapturedDelegate BufferCaptured;

        /// <summary>
        /// Disposes the native buffer after all handlers return; the provider's handler copies
        /// plane data into managed arrays before then.
        /// </summary>
        public override void DidCaptureBuffer(FMVideoBuffer buffer)
        {
            var dlgt = BufferCaptured;
            if (dlgt != null) dlgt(buffer);
            buffer.Dispose();
        }

        public event CocoaVideoDebugMessageLoggedDelegate DebugMessageLogged;

        /// <summary>
        /// With no subscriber the message is dropped; each level has its own event so it can reach
        /// the matching log method.
        /// </summary>
        public override void DidLogDebugMessage(string message)
        {
            var dlgt = DebugMessageLogged;
            if (dlgt != null) dlgt(message);
        }

        public event CocoaVideoInfoMessageLoggedDelegate InfoMessageLogged;

        public override void DidLogInfoMessage(string message)
        {
            var dlgt = InfoMessageLogged;
            if (dlgt != null) dlgt(message);
        }

        public event CocoaVideoWarnMessageLoggedDelegate WarnMessageLogged;

        public override void DidLogWarnMessage(string message)
        {
            var dlgt = WarnMessageLogged;
            if (dlgt != null) dlgt(message);
        }

        public event CocoaVideoErrorMessageLoggedDelegate ErrorMessageLogged;

        public override void DidLogErrorMessage(string message)
        {
            var dlgt = ErrorMessageLogged;
            if (dlgt != null) dlgt(message);
        }

        public event CocoaVideoFatalMessageLoggedDelegate FatalMessageLogged;

        public override void DidLogFatalMessage(string message)
        {
            var dlgt = FatalMessageLogged;
            if (dlgt != null) dlgt(message);
        }
    }
}
