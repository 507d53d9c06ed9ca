using System;

#if DESKTOP
using System.Security.Cryptography.X509Certificates;
#else
#endif

namespace VALMEBEX.IceLink.WebRTC {
    /// <summary>
    /// Represents audio capture initialize arguments.
    /// </summary>
    public class AudioCaptureInitializeArgs : Serializable {

        /// <summary>
        /// Gets or sets the local stream.
        /// </summary>
        public LocalMediaStream LocalStream { get; set; }

        /// <summary>
        /// Gets or sets the device number.
        /// </summary>
        public int? DeviceNumber { get; set; }

        /// <summary>
        /// Gets or sets the clock rate.
        /// </summary>
        public int ClockRate { get; set; }

        /// <summary>
        /// Gets or sets the number of channels.
        /// </summary>
        public int Channels { get; set; }

        /// <summary>
        /// Gets or sets the video.
        /// </summary>
        public bool Video { get; set; }

        /// <summary>
        /// Gets or sets the video device number.
        /// </summary>
        public int? VideoDeviceNumber { get; set; }

        /// <summary>
        /// Gets or sets the width of the video.
        /// </summary>
        public int VideoWidth { get; set; }

        /// <summary>
        /// Gets or sets the height of the video.
        /// </summary>
        public int VideoHeight { get; set; }

        /// <summary>
        /// Gets or sets the frame rate.
        /// </summary>
        public int VideoFrameRate { get; set; }

        /// <summary>
        /// Gets or sets the video clock rate.
        /// </summary>
        public int VideoClockRate { get; set; }

        //SERIALIZATION
        /// <summary>
        /// Converts an instance of this object to its string representation.
        /// </summary>
        /// <returns>A string containing the serialized representation of this object.</returns>
        public string ToJson () {
            return ToJson(this);
        }

        /// <summary>
        /// Converts the specified instance of AudioCaptureInitializeArgs to its string representation.
        /// </summary>
        /// <param name="audioCaptureInitializeArgs">An instance of AudioCaptureInitializeArgs.</param>
        /// <returns>A string containing the serialized representation of the specified AudioCaptureInitializeArgs instance.</returns>
        public static string ToJson (AudioCaptureInitializeArgs audioCaptureInitializeArgs) {
            return Serializer.SerializeAudioCaptureInitializeArgs(audioCaptureInitializeArgs);
        }

        /// <summary>
        /// Converts the string representation of an AudioCaptureInitializeArgs to its object representation.
        /// </summary>
        /// <param name="initializeArgsJson">The string representation of an AudioCaptureInitializeArgs.</param>
        /// <returns>An AudioCaptureInitializeArgs instance.</returns>
        public static AudioCaptureInitializeArgs FromJson (string initializeArgsJson) {
            return Serializer.DeserializeAudioCaptureInitializeArgs(initializeArgsJson);
        }
    }
}
