/*
 * Bridges the native screen capturer's delegate callbacks to managed events, reusing the video
 * handler types: one event for captured frames and five for log levels. Each callback reads its
 * event into a local before testing it for null, so the check and the call see the same value.
 */
using Foundation;
using FM.Audio;
using FM.Video;
using UIKit;

namespace VALMEBEX.IceLink.WebRTC
{
    internal class CocoaScreenCaptureDelegate
        : FMScreenCapturerDelegate
    {
        public CocoaScreenCaptureDelegate()
            : base()
        {
        }

        public event CocoaVideoBufferCapturedDelegate BufferCaptured;

        /// <summary>
        /// The buffer is disposed after the handlers return, so a handler that needs its data must
        /// copy it during the call, as AVCaptureProvider does for camera frames.
        /// </summary>
        public override void DidCaptureBuffer(FMVideoBuffer buffer)
        {
            var dlgt = BufferCaptured;
            if (dlgt != null) dlgt(buffer);
            buffer.Dispose();
        }

        public event CocoaVideoDebugMessageLoggedDelegate DebugMessageLogged;

        /// <summary>
        /// With no subscriber the log message is simply dropped.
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
