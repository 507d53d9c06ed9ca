/*
 * Feeds managed audio to a native Audio Unit renderer as an AudioRenderProvider. Initialize
 * attaches a render delegate that only routes native log messages to the library log. It then
 * initializes the renderer with the base class's ClockRate and Channels. Each Render call pins the
 * incoming array for that call only and passes the renderer a no-copy view marked with the
 * requested range. Destroy tears the renderer down before detaching the delegate, and it needs
 * Initialize to have run first.
 */
using System;
using FM.Audio;
using ObjCRuntime;
using VALMEBEX;
using Foundation;

namespace VALMEBEX.IceLink.WebRTC
{
    ///<summary>
    /// An Audio Unit based audio render provider for iOS.
    ///</summary>
    public class AudioUnitRenderProvider
        : AudioRenderProvider
    {
        /// <summary>
        /// Native renderer created in the constructor and kept for the provider's lifetime.
        /// </summary>
        private FMAudioRenderer Renderer;
        private CocoaAudioRenderDelegate Delegate;

        ///<summary>
        /// Instantiates a new instance.
        ///</summary>
        public AudioUnitRenderProvider()
        {
            Runtime.RegisterAssembly(typeof(VALMEBEX.Audio.FMAudioRenderer).Assembly);
            Renderer = new FMAudioRenderer();
        }

        ///<summary>
        /// Determines whether or not the Voice Processing I/O unit is used instead
        /// of the normal I/O unit while rendering.
        ///</summary>
        public static bool UseVoiceProcessingIO
        {
            // Static forwarding: the value lives on the native renderer class and is shared by
            // every instance.
            get { return FMAudioRenderer.UseVoiceProcessingIO; }
            set { FMAudioRenderer.UseVoiceProcessingIO = value; }
        }

        /// <summary>
        /// Class-wide default kept on the native renderer type; Gain below adjusts only this
        /// renderer.
        /// </summary>
        public static double DefaultGain
        {
            get { return FMAudioRenderer.DefaultGain; }
            set { FMAudioRenderer.DefaultGain = value; }
        }

        public double Gain
        {
            get { return Renderer.Gain; }
            set { Renderer.Gain = value; }
        }

        ///<summary>
        /// Initializes the render device.
        ///</summary>
        public override void Initialize(AudioRenderInitializeArgs renderArgs)
        {
            // Handlers attach before the delegate is assigned and before Renderer.Initialize, so
            // log output during initialization is already routed.
            Delegate = new CocoaAudioRenderDelegate();
            Delegate.DebugMessageLogged += new CocoaAudioDebugMessageLoggedDelegate(DebugMessageLogged);
            Delegate.InfoMessageLogged += new CocoaAudioInfoMessageLoggedDelegate(InfoMessageLogged);
            Delegate.WarnMessageLogged += new CocoaAudioWarnMessageLoggedDelegate(WarnMessageLogged);
            Delegate.ErrorMessageLogged += new CocoaAudioErrorMessageLoggedDelegate(ErrorMessageLogged);
            Delegate.FatalMessageLogged += new CocoaAudioFatalMessageLoggedDelegate(FatalMessageLogged);
            Renderer.Delegate = (FMAudioRendererDelegate)Delegate;

            Renderer.Initialize(ClockRate, Channels);
        }

        ///<summary>
        /// Destroys the renderer.
        ///</summary>
        public override void Destroy()
        {
            // The renderer is destroyed first, so log callbacks raised while it shuts down still
            // reach the handlers; the new delegate instances below match the added ones by target
            // and method.
            Renderer.Destroy();

            Renderer.Delegate = null;
            Delegate.DebugMessageLogged -= new CocoaAudioDebugMessageLoggedDelegate(DebugMessageLogged);
            Delegate.InfoMessageLogged -= new CocoaAudioInfoMessageLoggedDelegate(InfoMessageLogged);
            Delegate.WarnMessageLogged -= new CocoaAudioWarnMessageLoggedDelegate(WarnMessageLogged);
            Delegate.ErrorMessageLogged -= new CocoaAudioErrorMessageLoggedDelegate(ErrorMessageLogged);
            Delegate.FatalMessageLogged -= new CocoaAudioFatalMessageLoggedDelegate(FatalMessageLogged);
            Delegate = null;
        }

        ///<summary>
        /// Renders the specified audio buffer.
        ///</summary>
        public override void Render(AudioBuffer bufferIn)
        {
            using (new NSAutoreleasePool())
            {
                // The caller's array is pinned only for the length of this call, so its address
                // stays fixed while it is handed to native code; nothing refers to it after
                // return.
                var bufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(bufferIn.Data, System.Runtime.InteropServices.GCHandleType.Pinned);
                try
                {
                    var pinned = bufferHandle.AddrOfPinnedObject();
                    // The whole array is passed through NSData without copying, and Index and
                    // Length mark the samples to render. Example: a 1920-byte array with Index 960
                    // and Length 960 renders its second half.
                    var bufferMiddle = new FMAudioBuffer()
                    {
                        Data = NSData.FromBytesNoCopy(pinned, (nuint)(uint)bufferIn.Data.Length, false),
                        Index = bufferIn.Index,
                        Length = bufferIn.Length
                    };
                    try
                    {
                        Renderer.Render(bufferMiddle);
                    }
                    finally
                    {
                        // The inner finally disposes the wrapper before the outer one frees the
                        // pin, so the NSData view is released while its memory is still pinned,
                        // even if Render throws.
                        bufferMiddle.Dispose();
                    }
                }
                finally
                {
                    bufferHandle.Free();
                }
            }
        }

        /// <summary>
        /// Each native log level maps onto the library log method of the same level.
        /// </summary>
        private void DebugMessageLogged(string message)
        {
            VALMEBEX.Log.Debug(message);
        }

        private void InfoMessageLogged(string message)
        {
            VALMEBEX.Log.Info(message);
        }

        private void WarnMessageLogged(string message)
        {
            VALMEBEX.Log.Warn(message);
        }

        private void ErrorMessageLogged(string message)
        {
            VALMEBEX.Log.Error(message);
        }

        private void FatalMessageLogged(string message)
        {
            VALMEBEX.Log.Fatal(message);
        }
    }
}
