using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Contains media arguments.
    /// </summary>
    public class BaseMediaArgs : Dynamic
    {
        /// <summary>
        /// Instantiates a base media arguments.
        /// </summary>
        public BaseMediaArgs()
        {
            // Null device numbers mean no specific device is requested.
            AudioDeviceNumber = null;
            VideoDeviceNumber = null;
        }

        /// <summary>
        /// True if enabling the microphone.
        /// </summary>
        public bool Audio { get; set; }

        /// <summary>
        /// The audio device number to capture audio from. Default is null.
        /// </summary>
        public int? AudioDeviceNumber { get; set; }

        /// <summary>
        /// True if enabling the webcam.
        /// </summary>
        public bool Video { get; set; }

        /// <summary>
        /// The video device number to capture video from. Default is null.
        /// </summary>
        public int? VideoDeviceNumber { get; set; }

        /// <summary>
        /// The desired video width.
        /// </summary>
        public int VideoWidth { get; set; }

        /// <summary>
        /// The desired video height.
        /// </summary>
        public int VideoHeight { get; set; }

        /// <summary>
        /// The desired video frame rate.
        /// </summary>
        public int VideoFrameRate { get; set; }

        /// <summary>
        /// The default video scaling mode for rendering.
        /// </summary>
        public LayoutScale DefaultVideoScale { get; set; }

        /// <summary>
        /// The default video scaling mode for rendering the local preview.
        /// </summary>
        public LayoutScale DefaultVideoPreviewScale { get; set; }

        /// <summary>
        /// The default video source type for rendering.
        /// </summary>
        public VideoSource DefaultVideoSource { get; set; }
    }
}
