/*
 * Adapts a native Audio Unit capturer to the library's AudioCaptureProvider. Initialize allocates
 * one managed byte array and pins it. It hands the native capturer a no-copy NSData view of that
 * array, so captured audio is written straight into managed memory. Each capture callback then
 * raises an AudioBuffer that points at a range of the array. Log messages travel through the same
 * delegate to the library log. Destroy stops the capturer before it unpins the array and drops the
 * delegate, and it relies on Initialize having run.
 */
using System;
using FM.Audio;
using ObjCRuntime;
using VALMEBEX;
using Foundation;

namespace VALMEBEX.IceLink.WebRTC
{
    ///<summary>
    /// An Audio Unit based audio capture provider for iOS.
    ///</summary>
    public class AudioUnitCaptureProvider
        : AudioCaptureProvider
    {
        /// <summary>
        /// Native capturer created in the constructor; settings, lifecycle calls and device queries
        /// forward to it.
        /// </summary>
        private FMAudioCapturer Capturer;
        private CocoaAudioCaptureDelegate Delegate;

        /// <summary>
        /// Shared capture array sized from the capturer's DefaultBufferLength. It stays pinned from
        /// Initialize to Destroy, so the address given to native code cannot move.
        /// </summary>
        private byte[] Buffer;
        private System.Runtime.InteropServices.GCHandle BufferHandle;

        ///<summary>
        /// Instantiates a new instance.
        ///</summary>
        public AudioUnitCaptureProvider()
        {
            Runtime.RegisterAssembly(typeof(VALMEBEX.Audio.FMAudioCapturer).Assembly);
            Capturer = new FMAudioCapturer();
        }

        ///<summary>
        /// Determines whether or not the Voice Processing I/O unit is used instead
        /// of the normal I/O unit while capturing.
        ///</summary>
        public static bool UseVoiceProcessingIO
        {
            // Static forwarding: the value lives on the native capturer class and is shared by
            // every instance.
            get { return FMAudioCapturer.UseVoiceProcessingIO; }
            set { FMAudioCapturer.UseVoiceProcessingIO = value; }
        }

        ///<summary>
        /// Determines whether or not interruptions are observed.
        ///</summary>
        public static bool ObserveInterruptions
        {
            get { return FMAudioCapturer.ObserveInterruptions; }
            set { FMAudioCapturer.ObserveInterruptions = value; }
        }

        /// <summary>
        /// Class-wide default kept on the native capturer type, separate from the per-instance Gain
        /// below, which reads and writes only this capturer.
        /// </summary>
        public static double DefaultGain
        {
            get { return FMAudioCapturer.DefaultGain; }
            set { FMAudioCapturer.DefaultGain = value; }
        }

        public double Gain
        {
            get { return Capturer.Gain; }
            set { Capturer.Gain = value; }
        }

        ///<summary>
        /// Initialize the capture device.
        ///</summary>
        public override void Initialize(AudioCaptureInitializeArgs captureArgs)
        {
            // A null DesiredDeviceNumber is sent as -1; Start copies these settings again, so
            // changes made after Initialize apply.
            Capturer.DesiredDeviceNumber = DesiredDeviceNumber.HasValue ? DesiredDeviceNumber.Value : -1;
            Capturer.DesiredClockRate = DesiredClockRate;
            Capturer.DesiredChannels = DesiredChannels;

            Delegate = new CocoaAudioCaptureDelegate();
            Delegate.BufferCaptured += new CocoaAudioBufferCapturedDelegate(BufferCaptured);
            Delegate.DebugMessageLogged += new CocoaAudioDebugMessageLoggedDelegate(DebugMessageLogged);
            Delegate.InfoMessageLogged += new CocoaAudioInfoMessageLoggedDelegate(InfoMessageLogged);
            Delegate.WarnMessageLogged += new CocoaAudioWarnMessageLoggedDelegate(WarnMessageLogged);
            Delegate.ErrorMessageLogged += new CocoaAudioErrorMessageLoggedDelegate(ErrorMessageLogged);
            Delegate.FatalMessageLogged += new CocoaAudioFatalMessageLoggedDelegate(FatalMessageLogged);
            Capturer.Delegate = (FMAudioCapturerDelegate)Delegate;

            // The array is allocated and pinned after the delegate is wired and before
            // Capturer.Initialize, which receives its pinned address.
            Buffer = new byte[Capturer.DefaultBufferLength];
            BufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(Buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
            var pinned = BufferHandle.AddrOfPinnedObject();
            // With freeWhenDone false, the NSData only views the managed bytes in place and never
            // frees them; the GCHandle, not NSData, governs the array's lifetime.
            Capturer.Initialize(NSData.FromBytesNoCopy(pinned, (nuint)(uint)Buffer.Length, false));
        }

        ///<summary>
        /// Destroy the capture device.
        ///</summary>
        public override void Destroy()
        {
            // Order matters: the capturer is destroyed before the pin is released, so native
            // writes cannot land in an array the garbage collector is free to move.
            Capturer.Destroy();

            BufferHandle.Free();
            Buffer = null;

            Capturer.Delegate = null;
            Delegate.BufferCaptured -= new CocoaAudioBufferCapturedDelegate(BufferCaptured);
            Delegate.DebugMessageLogged -= new CocoaAudioDebugMessageLoggedDelegate(DebugMessageLogged);
            Delegate.InfoMessageLogged -= new CocoaAudioInfoMessageLoggedDelegate(InfoMessageLogged);
            Delegate.WarnMessageLogged -= new CocoaAudioWarnMessageLoggedDelegate(WarnMessageLogged);
            Delegate.ErrorMessageLogged -= new CocoaAudioErrorMessageLoggedDelegate(ErrorMessageLogged);
            Delegate.FatalMessageLogged -= new CocoaAudioFatalMessageLoggedDelegate(FatalMessageLogged);
            Delegate = null;
        }

        ///<summary>
        /// Starts the capture device.
        ///</summary>
        public override bool Start()
        {
            Capturer.DesiredDeviceNumber = DesiredDeviceNumber.HasValue ? DesiredDeviceNumber.Value : -1;
            Capturer.DesiredClockRate = DesiredClockRate;
            Capturer.DesiredChannels = DesiredChannels;

            var result = Capturer.Start();
            // DeviceNumber is updated only when the start succeeds.
            if (result) DeviceNumber = Capturer.DeviceNumber;

            return result;
        }

        ///<summary>
        /// Stops the capture device.
        ///</summary>
        public override void Stop()
        {
            Capturer.Stop();
        }

        /// <summary>
        /// Called per captured chunk. Nothing is copied: bufferIn.Index and Length select the
        /// captured bytes inside the shared Buffer. Example: Index 0 and Length 640 yield an
        /// AudioBuffer over Buffer[0..639].
        /// </summary>
        private void BufferCaptured(FMAudioBuffer bufferIn)
        {
            using (new NSAutoreleasePool())
            {
                try
                {
                    AudioBuffer bufferOut = new AudioBuffer(Buffer, bufferIn.Index, bufferIn.Length);
                    bufferOut.ResetTimestamp = bufferIn.ResetTimestamp;
                    RaiseFrame(bufferOut);
                }
                finally
                {
                    // Disposes only the native wrapper; the shared Buffer array stays pinned for
                    // later captures.
                    bufferIn.Dispose();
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

        /// <summary>
        /// Device names and the label come straight from the capturer.
        /// </summary>
        public override string[] GetDeviceNames()
        {
            return Capturer.GetDeviceNames();
        }

        public override string GetLabel()
        {
            return Capturer.GetLabel();
        }
    }
}
