/*
 * Turns the native audio renderer's five log callbacks into managed events, which
 * AudioUnitRenderProvider routes to the library log between Initialize and Destroy. Unlike the
 * capture delegate it has no buffer event, because rendering sends data to native code rather than
 * receiving it.
 */
using Foundation;
using FM.Audio;
using UIKit;

namespace VALMEBEX.IceLink.WebRTC
{
    internal class CocoaAudioRenderDelegate
        : FMAudioRendererDelegate
    {
        public CocoaAudioRenderDelegate()
            : base()
        {
        }

        public event CocoaAudioDebugMessageLoggedDelegate DebugMessageLogged;

        /// <summary>
        /// Copying the event to a local keeps the null check and the call on the same value; with
        /// no subscriber the message is dropped.
        /// </summary>
        public override void DidLogDebugMessage(string message)
        {
            var dlgt = DebugMessageLogged;
            if (dlgt != null) dlgt(message);
        }

        public event CocoaAudioInfoMessageLoggedDelegate InfoMessageLogged;

        public override void DidLogInfoMessage(string message)
        {
            var dlgt = InfoMessageLogged;
            if (dlgt != null) dlgt(message);
        }

        public event CocoaAudioWarnMessageLoggedDelegate WarnMessageLogged;

        public override void DidLogWarnMessage(string message)
        {
            var dlgt = WarnMessageLogged;
            if (dlgt != null) dlgt(message);
        }

        public event CocoaAudioErrorMessageLoggedDelegate ErrorMessageLogged;

        public override void DidLogErrorMessage(string message)
        {
            var dlgt = ErrorMessageLogged;
            if (dlgt != null) dlgt(message);
        }

        public event CocoaAudioFatalMessageLoggedDelegate FatalMessageLogged;

        public override void DidLogFatalMessage(string message)
        {
            var dlgt = FatalMessageLogged;
            if (dlgt != null) dlgt(message);
        }
    }
}
