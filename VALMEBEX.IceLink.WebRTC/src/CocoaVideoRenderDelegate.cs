/*
 * Turns a native video renderer's five log callbacks into managed events; it has no frame event.
 * Each callback reads its event into a local, checks it for null, and drops the message when
 * nothing is subscribed.
 */
using Foundation;
using FM.Video;
using UIKit;

namespace VALMEBEX.IceLink.WebRTC
{
    internal class CocoaVideoRenderDelegate
        : FMVideoRendererDelegate
    {
        public CocoaVideoRenderDelegate()
            : base()
        {
        }

        public event CocoaVideoDebugMessageLoggedDelegate DebugMessageLogged;

        /// <summary>
        /// One event per level lets a subscriber send each message to the matching log method.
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
