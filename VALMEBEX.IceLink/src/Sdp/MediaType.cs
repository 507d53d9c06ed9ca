namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Enumeration of strings for Media.MediaType values.
    /// </summary>
    public static class MediaType
    {
        /// <summary>
        /// Audio media type string constant.
        /// </summary>
        public static string Audio
        {
            get { return "audio"; }
        }

        /// <summary>
        /// Video media type string constant.
        /// </summary>
        public static string Video
        {
            get { return "video"; }
        }

        /// <summary>
        /// Text media type string constant.
        /// </summary>
        public static string Text
        {
            get { return "text"; }
        }

        /// <summary>
        /// Application media type string constant.
        /// </summary>
        public static string Application
        {
            get { return "application"; }
        }

        /// <summary>
        /// Message media type string constant.
        /// </summary>
        public static string Message
        {
            get { return "message"; }
        }

        /// <summary>
        /// Converts a media type string to a <see cref="StreamType" /> enumeration value.
        /// </summary>
        /// <param name="mediaType">The media type string.</param>
        /// <returns>The <see cref="StreamType" /> value.</returns>
        public static StreamType ToStreamType(string mediaType)
        {
            // Matching is exact and case-sensitive, so "Audio" falls through to the default.
            if (mediaType == Audio)
            {
                return StreamType.Audio;
            }
            else if (mediaType == Video)
            {
                return StreamType.Video;
            }
            else if (mediaType == Application)
            {
                return StreamType.Application;
            }
            else if (mediaType == Message)
            {
                return StreamType.Message;
            }
            else if (mediaType == Text)
            {
                return StreamType.Text;
            }
            // Unknown media types map to Application rather than throwing an error.
            return StreamType.Application;
        }

        /// <summary>
        /// Converts a <see cref="StreamType" /> enumeration value to a media type string.
        /// </summary>
        /// <param name="streamType">The <see cref="StreamType" /> value.</param>
        /// <returns>The media type string.</returns>
        public static string FromStreamType(StreamType streamType)
        {
            if (streamType == StreamType.Audio)
            {
                return Audio;
            }
            else if (streamType == StreamType.Video)
            {
                return Video;
            }
            else if (streamType == StreamType.Application)
            {
                return Application;
            }
            else if (streamType == StreamType.Message)
            {
                return Message;
            }
            else if (streamType == StreamType.Text)
            {
                return Text;
            }
            // Unlisted enum values are written as "application", mirroring the fallback in
            // ToStreamType.
            return Application;
        }
    }
}
