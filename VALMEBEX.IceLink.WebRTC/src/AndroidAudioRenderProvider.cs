/*
 * Adapts the native Android renderer to the AudioRenderProvider contract. The constructor creates
 * the native renderer straight away, so the stream type can be set before Initialize. Initialize
 * builds a Java-visible event object, routes its log callbacks into Log, and hands it to the
 * renderer with the base class's ClockRate and Channels. Render wraps each frame in a native
 * buffer. Destroy tears the renderer down and then unhooks the log handlers, so Initialize must
 * run before Destroy.
 */
using System;
using VALMEBEX;
using HA = VALMEBEX.Audio;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Derives from Java.Lang.Object so the native renderer can hold it and call back across the
    /// Java boundary. Each On* method copies its event to a local before the null check, so a
    /// handler removed between the check and the call cannot cause a null invocation.
    /// </summary>
    internal class AndroidAudioRenderEvent : Java.Lang.Object, HA.IRenderEvent
    {
        public event AndroidAudioDebugMessageLoggedDelegate DebugMessageLogged;
        public event AndroidAudioInfoMessageLoggedDelegate InfoMessageLogged;
        public event AndroidAudioWarnMessageLoggedDelegate WarnMessageLogged;
        public event AndroidAudioErrorMessageLoggedDelegate ErrorMessageLogged;
        public event AndroidAudioFatalMessageLoggedDelegate FatalMessageLogged;

        public void OnDebugMessageLogged(string message)
        {
            AndroidAudioDebugMessageLoggedDelegate h = DebugMessageLogged;
            if (h != null) h(message);
        }

        public void OnInfoMessageLogged(string message)
        {
            AndroidAudioInfoMessageLoggedDelegate h = InfoMessageLogged;
            if (h != null) h(message);
        }

        public void OnWarnMessageLogged(string message)
        {
            AndroidAudioWarnMessageLoggedDelegate h = WarnMessageLogged;
            if (h != null) h(message);
        }

        public void OnErrorMessageLogged(string message)
        {
            AndroidAudioErrorMessageLoggedDelegate h = ErrorMessageLogged;
            if (h != null) h(message);
        }

        public void OnFatalMessageLogged(string message)
        {
            AndroidAudioFatalMessageLoggedDelegate h = FatalMessageLogged;
            if (h != null) h(message);
        }
    }

    /// <summary>
    /// Represents an Android audio renderer that uses native Android audio APIs for rendering.
    /// </summary>
    /// <example>
    /// Please see the Android demos included with IceLink for example usage.
    /// </example>
    public class AndroidAudioRenderProvider : AudioRenderProvider
    {
        private HA.AndroidRenderer Renderer;
        private AndroidAudioRenderEvent Delegate;

        /// <summary>
        /// Creates a new Android audio renderer.
        /// </summary>
        public AndroidAudioRenderProvider()
            : base()
        {
            // Created here rather than in Initialize because AudioStreamType reads and writes this
            // instance directly, before or after initialization.
            Renderer = new HA.AndroidRenderer();
        }

        /// <summary>
        /// The default audio stream type.
        /// </summary>
        /// <remarks>
        /// <para>
        /// To learn more, see:
        /// </para>
        /// <para>
        /// http://developer.android.com/reference/android/media/AudioManager.html
        /// </para>
        /// </remarks>
        public static int DefaultAudioStreamType
        {
            // Static and shared by every provider, with no copy kept here: the value lives on
            // HA.AndroidRenderer.
            get { return HA.AndroidRenderer.DefaultAudioStreamType; }
            set { HA.AndroidRenderer.DefaultAudioStreamType = value; }
        }

        /// <summary>
        /// The audio stream type.
        /// </summary>
        /// <remarks>
        /// <para>
        /// To learn more, see:
        /// </para>
        /// <para>
        /// http://developer.android.com/reference/android/media/AudioManager.html
        /// </para>
        /// </remarks>
        public int AudioStreamType { get { return Renderer.AudioStreamType; } set { Renderer.AudioStreamType = value; } }

        public override void Initialize(AudioRenderInitializeArgs renderArgs)
        {
            // A fresh event object is made on each Initialize, so handlers from an earlier cycle
            // are not carried over.
            Delegate = new AndroidAudioRenderEvent();
            Delegate.DebugMessageLogged += DebugMessageLogged;
            Delegate.InfoMessageLogged += InfoMessageLogged;
            Delegate.WarnMessageLogged += WarnMessageLogged;
            Delegate.ErrorMessageLogged += ErrorMessageLogged;
            Delegate.FatalMessageLogged += FatalMessageLogged;
            // ClockRate and Channels come from the base provider and must already hold the
            // negotiated format, because the native renderer is configured with them only here.
            Renderer.Initialize(Delegate, ClockRate, Channels);
        }

        public override void Destroy()
        {
            // The renderer is destroyed before the handlers are removed, so log messages it raises
            // while shutting down still reach Log.
            Renderer.Destroy();
            Delegate.DebugMessageLogged -= DebugMessageLogged;
            Delegate.InfoMessageLogged -= InfoMessageLogged;
            Delegate.WarnMessageLogged -= WarnMessageLogged;
            Delegate.ErrorMessageLogged -= ErrorMessageLogged;
            Delegate.FatalMessageLogged -= FatalMessageLogged;
        }

        public override void Render(AudioBuffer frame)
        {
            // Index and Length describe the window of frame.Data that holds the samples. The whole
            // backing array is passed with SetData, and the window fields tell the native side
            // where to read.
            HA.Buffer buffer = new HA.Buffer()
            {
                Index = frame.Index,
                Length = frame.Length
            };
            buffer.SetData(frame.Data);
            Renderer.Render(buffer);
        }

        private void DebugMessageLogged(string message)
        {
            Log.Debug(message);
        }

        private void InfoMessageLogged(string message)
        {
            Log.Info(message);
        }

        private void WarnMessageLogged(string message)
        {
            Log.Warn(message);
        }

        private void ErrorMessageLogged(string message)
        {
            Log.Error(message);
        }

        private void FatalMessageLogged(string message)
        {
            Log.Fatal(message);
        }
    }
}
