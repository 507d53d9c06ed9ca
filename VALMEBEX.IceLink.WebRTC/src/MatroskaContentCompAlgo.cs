namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// The list of compression algorithms used.
    /// </summary>
    public class MatroskaContentCompAlgo
    {
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public MatroskaContentCompAlgo()
            : base()
        {
        }

        /// <summary>
        /// http://www.zlib.net/
        /// </summary>
        public static long Zlib
        {
            // These are the numeric values stored in ContentCompAlgo. Zlib is 0, which matches
            // MatroskaContentCompression.DefaultContentCompAlgo.
            get
            {
                return (long)0;
            }
        }

        /// <summary>
        /// http://www.bzip.org/
        /// </summary>
        public static long Bzlib
        {
            get
            {
                return (long)1;
            }
        }

        /// <summary>
        /// LZO1X compression.
        /// </summary>
        public static long Lzo1x
        {
            get
            {
                return (long)2;
            }
        }

        /// <summary>
        /// Data is header stripped.
        /// </summary>
        public static long HeaderStriping
        {
            get
            {
                return (long)3;
            }
        }
    }
}
