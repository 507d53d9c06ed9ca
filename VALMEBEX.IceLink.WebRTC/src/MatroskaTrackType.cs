using System;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Track type.
    /// </summary>
    public class MatroskaTrackType
    {
        /// <summary>
        /// Initializes a new <see cref="MatroskaTrackType" />
        /// instance.
        /// </summary>
        public MatroskaTrackType()
        {

        }

        /// <summary>
        /// A video track.
        /// </summary>
        public static Int64 Video
        {
            // These values are the TrackType codes stored in a track entry. Video is 1 and audio
            // is 2.
            get
            {
                return 0x01;
            }
        }

        /// <summary>
        /// An audio track.
        /// </summary>
        public static Int64 Audio
        {
            get
            {
                return 0x02;
            }
        }

        /// <summary>
        /// A complex track.
        /// </summary>
        public static Int64 Complex
        {
            get
            {
                return 0x03;
            }
        }

        /// <summary>
        /// A logo track.
        /// </summary>
        public static Int64 Logo
        {
            // The codes above 3 use hex steps: 0x10 to 0x12 are logo, subtitle and button, and
            // 0x20 is control.
            get
            {
                return 0x10;
            }
        }

        /// <summary>
        /// A subtitle track.
        /// </summary>
        public static Int64 Subtitle
        {
            get
            {
                return 0x11;
            }
        }

        /// <summary>
        /// A button track.
        /// </summary>
        public static Int64 Button
        {
            get
            {
                return 0x12;
            }
        }

        /// <summary>
        /// A control track.
        /// </summary>
        public static Int64 Control
        {
            get
            {
                return 0x20;
            }
        }
    }
}
