/*
 * Declares the handler types for the Cocoa bridge events: a buffer handler and five log-level
 * handlers for audio, and the same set for video. Audio and video log types share a signature but
 * stay distinct types, so each event accepts only the handler type for its own media.
 */
using FM.Audio;
using FM.Video;

namespace VALMEBEX.IceLink.WebRTC
{
    internal delegate void CocoaAudioBufferCapturedDelegate(FMAudioBuffer audioBuffer);
    internal delegate void CocoaAudioDebugMessageLoggedDelegate(string message);
    internal delegate void CocoaAudioErrorMessageLoggedDelegate(string message);
    internal delegate void CocoaAudioFatalMessageLoggedDelegate(string message);
    internal delegate void CocoaAudioInfoMessageLoggedDelegate(string message);
    internal delegate void CocoaAudioWarnMessageLoggedDelegate(string message);

    /// <summary>
    /// Used by both the camera and the screen capture delegates for their captured frames.
    /// </summary>
    internal delegate void CocoaVideoBufferCapturedDelegate(FMVideoBuffer audioBuffer);
    internal delegate void CocoaVideoDebugMessageLoggedDelegate(string message);
    internal delegate void CocoaVideoErrorMessageLoggedDelegate(string message);
    internal delegate void CocoaVideoFatalMessageLoggedDelegate(string message);
    internal delegate void CocoaVideoInfoMessageLoggedDelegate(string message);
    internal delegate void CocoaVideoWarnMessageLoggedDelegate(string message);
}
