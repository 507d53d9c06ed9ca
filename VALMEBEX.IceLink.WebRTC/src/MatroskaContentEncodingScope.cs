namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// What data should this content encoding be applied to?
    /// </summary>
    public class MatroskaContentEncodingScope
    {
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public MatroskaContentEncodingScope()
            : base()
        {
        }

        /// <summary>
        /// All frame contents.
        /// </summary>
        public static long All
        {
            // These values are bit flags, which is why 4 follows 2.
            get
            {
                return (long)1;
            }
        }

        /// <summary>
        /// The track's codec's private data.
        /// </summary>
        public static long CodecPrivate
        {
            get
            {
                return (long)2;
            }
        }

        /// <summary>
        /// The next content encoding's content compression.
        /// </summary>
        public static long ContentCompressionInNextContentEncoding
        {
            get
            {
                return (long)4;
            }
        }
    }
}
