using System;
using VALMEBEX;
using HA = VALMEBEX.Audio;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Bridges the native capturer's callbacks to .NET events. Captured native buffers are wrapped
    /// as AudioBuffer, keeping the timestamp-reset flag.
    /// </summary>
    internal class AndroidAudioCaptureEvent : Java.Lang.Object, HA.ICaptureEvent
    {
        public event AndroidAudioBufferCapturedDelegate BufferCaptured;
        public event AndroidAudioDebugMessageLoggedDelegate DebugMessageLogged;
        public event AndroidAudioInfoMessageLoggedDelegate InfoMessageLogged;
        public event AndroidAudioWarnMessageLoggedDelegate WarnMessageLogged;
        public event AndroidAudioErrorMessageLoggedDelegate ErrorMessageLogged;
        public event AndroidAudioFatalMessageLoggedDelegate FatalMessageLogged;

        public void OnBufferCaptured(HA.Buffer buffer)
        {
            AndroidAudioBufferCapturedDelegate h = BufferCaptured;
            // Data, index and length are passed through, so only the captured window is forwarded.
            if (h != null) h(new AudioBuffer(buffer.GetData(), buffer.Index, buffer.Length)
            {
                ResetTimestamp = buffer.ResetTimestamp
            });
        }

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
    /// Represents an audio capturer that uses Android native APIs.
    /// </summary>
    /// <example>
    /// Please see the Android demos included with IceLink for example usage.
    /// </example>
    public class AndroidAudioCaptureProvider : AudioCaptureProvider
    {
        private HA.AndroidCapturer Capturer;
        private AndroidAudioCaptureEvent Delegate;
        /// <summary>
        /// This is set only when the device clock rate differs from the requested one. Otherwise it
        /// stays null.
        /// </summary>
        private Resampler Resampler;

        /// <summary>
        /// Creates a new Android audio capturer.
        /// </summary>
        /// <param name="context">An Android context.</param>
        public AndroidAudioCaptureProvider(Android.Content.Context context)
            : base()
        {
            Capturer = new HA.AndroidCapturer(context);
        }

        /// <summary>
        /// The default audio source.
        /// </summary>
        /// <remarks>
        /// <para>
        /// To learn more, see:
        /// </para>
        /// <para>
        /// http://developer.android.com/reference/android/media/MediaRecorder.AudioSource.html
        /// </para>
        /// </remarks>
        public static Android.Media.AudioSource DefaultAudioSource { get { return (Android.Media.AudioSource)HA.AndroidCapturer.DefaultAudioSource; } set { HA.AndroidCapturer.DefaultAudioSource = (int)value; } }

        /// <summary>
        /// True to use the Android acoustic echo canceler. Default is true.
        /// </summary>
        /// <remarks>
        /// <para>
        /// To learn more, see:
        /// </para>
        /// <para>
        /// https://developer.android.com/reference/android/media/audiofx/AcousticEchoCanceler.html
        /// </para>
        /// </remarks>
        public static bool DefaultUseAcousticEchoCanceler { get { return HA.AndroidCapturer.DefaultUseAcousticEchoCanceler; } set { HA.AndroidCapturer.DefaultUseAcousticEchoCanceler = value; } }

        /// <summary>
        /// True to use the Android automatic gain control. Default is true.
        /// </summary>
        /// <remarks>
        /// <para>
        /// To learn more, see:
        /// </para>
        /// <para>
        /// https://developer.android.com/reference/android/media/audiofx/AutomaticGainControl.html
        /// </para>
        /// </remarks>
        public static bool DefaultUseAutomaticGainControl { get { return HA.AndroidCapturer.DefaultUseAutomaticGainControl; } set { HA.AndroidCapturer.DefaultUseAutomaticGainControl = value; } }

        /// <summary>
        /// True to use the Android noise suppressor. Default is true.
        /// </summary>
        /// <remarks>
        /// <para>
        /// To learn more, see:
        /// </para>
        /// <para>
        /// https://developer.android.com/reference/android/media/audiofx/NoiseSuppressor.html
        /// </para>
        /// </remarks>
        public static bool DefaultUseNoiseSuppressor { get { return HA.AndroidCapturer.DefaultUseNoiseSuppressor; } set { HA.AndroidCapturer.DefaultUseNoiseSuppressor = value; } }

        /// <summary>
        /// The audio source.
        /// </summary>
        /// <remarks>
        /// <para>
        /// To learn more, see:
        /// </para>
        /// <para>
        /// http://developer.android.com/reference/android/media/MediaRecorder.AudioSource.html
        /// </para>
        /// </remarks>
        public Android.Media.AudioSource AudioSource { get { return (Android.Media.AudioSource)Capturer.AudioSource; } set { Capturer.AudioSource = (int)value; } }

        /// <summary>
        /// True to use the Android acoustic echo canceler. Default is true.
        /// </summary>
        /// <remarks>
        /// <para>
        /// To learn more, see:
        /// </para>
        /// <para>
        /// https://developer.android.com/reference/android/media/audiofx/AcousticEchoCanceler.html
        /// </para>
        /// </remarks>
        public bool UseAcousticEchoCanceler { get { return Capturer.UseAcousticEchoCanceler; } set { Capturer.UseAcousticEchoCanceler = value; } }

        /// <summary>
        /// True to use the Android automatic gain control. Default is true.
        /// </summary>
        /// <remarks>
        /// <para>
        /// To learn more, see:
        /// </para>
        /// <para>
        /// https://developer.android.com/reference/android/media/audiofx/AutomaticGainControl.html
        /// </para>
        /// </remarks>
        public bool UseAutomaticGainControl { get { return Capturer.UseAutomaticGainControl; } set { Capturer.UseAutomaticGainControl = value; } }

        /// <summary>
        /// True to use the Android noise suppressor. Default is true.
        /// </summary>
        /// <remarks>
        /// <para>
        /// To learn more, see:
        /// </para>
        /// <para>
        /// https://developer.android.com/reference/android/media/audiofx/NoiseSuppressor.html
        /// </para>
        /// </remarks>
        public bool UseNoiseSuppressor { get { return Capturer.UseNoiseSuppressor; } set { Capturer.UseNoiseSuppressor = value; } }

        public override void Initialize(AudioCaptureInitializeArgs captureArgs)
        {
            // A desired device of null is passed to the native layer as -1.
            Capturer.DesiredDeviceNumber = (DesiredDeviceNumber.HasValue) ? DesiredDeviceNumber.Value : -1;
            Capturer.DesiredClockRate = DesiredClockRate;
            Capturer.DesiredChannels = DesiredChannels;

            Delegate = new AndroidAudioCaptureEvent();
            Delegate.BufferCaptured += BufferCaptured;
            Delegate.DebugMessageLogged += DebugMessageLogged;
            Delegate.InfoMessageLogged += InfoMessageLogged;
            Delegate.WarnMessageLogged += WarnMessageLogged;
            Delegate.ErrorMessageLogged += ErrorMessageLogged;
            Delegate.FatalMessageLogged += FatalMessageLogged;

            // The delegate is wired before the capturer is initialized, so no callback or log
            // message arrives unhandled.
            Capturer.Initialize(Delegate);
        }

        public override void Destroy()
        {
            // The capturer is stopped before the handlers are detached, so late callbacks still
            // reach them.
            Capturer.Destroy();
            Delegate.BufferCaptured -= BufferCaptured;
            Delegate.DebugMessageLogged -= DebugMessageLogged;
            Delegate.InfoMessageLogged -= InfoMessageLogged;
            Delegate.WarnMessageLogged -= WarnMessageLogged;
            Delegate.ErrorMessageLogged -= ErrorMessageLogged;
            Delegate.FatalMessageLogged -= FatalMessageLogged;
        }

        public override bool Start()
        {
            // The desired settings are copied again because they may have changed since
            // Initialize.
            Capturer.DesiredDeviceNumber = (DesiredDeviceNumber.HasValue) ? DesiredDeviceNumber.Value : -1;
            Capturer.DesiredClockRate = DesiredClockRate;
            Capturer.DesiredChannels = DesiredChannels;

            bool success = Capturer.Start();
            if (success)
            {
                DeviceNumber = Capturer.DeviceNumber;
                Resampler = null;

                // The device may not support the requested rate. In that case a resampler converts
                // from the actual rate to the requested one. For example, a 44100 Hz device with
                // 48000 requested is upsampled.
                if (Capturer.ClockRate != DesiredClockRate)
                {
                    Resampler = new Resampler(Capturer.ClockRate, DesiredClockRate);
                }
            }
            return success;
        }

        public override void Stop()
        {
            Capturer.Stop();
        }

        private void BufferCaptured(AudioBuffer buffer)
        {
            // The static helper gets the field, which may be null when no resampling is needed. It
            // also converts the channel count. Frames that fail are logged and dropped.
            if (Resampler.ResampleAndConvert(buffer, Resampler, Capturer.Channels, DesiredChannels))
            {
                RaiseFrame(buffer);
            }
            else
            {
                Log.Error("Could not resample/convert captured Android audio.");
            }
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

        public override string GetLabel()
        {
            return Capturer.Label;
        }

        public override string[] GetDeviceNames()
        {
            // The capturer reports only one device, so the list always has one entry: its label.
            return new string[] { GetLabel() };
        }
    }
}
