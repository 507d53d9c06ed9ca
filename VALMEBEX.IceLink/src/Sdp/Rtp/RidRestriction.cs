namespace VALMEBEX.IceLink.Sdp.Rtp {
    /// <summary>
    /// Represents a RID restriction.
    /// </summary>
    public class RidRestriction {
        /// <summary>
        /// A key used to specify the maximum width.
        /// </summary>
        public static string MaxWidthKey { get { return "max-width"; } }

        /// <summary>
        /// A key used to specify the maximum height.
        /// </summary>
        public static string MaxHeightKey { get { return "max-height"; } }

        /// <summary>
        /// A key used to specify the maximum frame rate.
        /// </summary>
        public static string MaxFramesPerSecondKey { get { return "max-fps"; } }

        /// <summary>
        /// A key used to specify the maximum frame size.
        /// </summary>
        public static string MaxFrameSizeKey { get { return "max-fs"; } }

        /// <summary>
        /// A key used to specify the maximum bitrate.
        /// </summary>
        public static string MaxBitrateKey { get { return "max-br"; } }

        /// <summary>
        /// A key used to specify the maximum pixel rate.
        /// </summary>
        public static string MaxPixelsPerSecondKey { get { return "max-pps"; } }

        /// <summary>
        /// A key used to specify the maximum bits per pixel.
        /// </summary>
        public static string MaxBitsPerPixelKey { get { return "max-bpp"; } }

        /// <summary>
        /// A key used to specify the dependency.
        /// </summary>
        public static string DependKey { get { return "depend"; } }

        /// <summary>
        /// The key.
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// The value.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Creates a new restriction.
        /// </summary>
        public RidRestriction(string key) :
            this(key, (string)null) { }

        /// <summary>
        /// Creates a new restriction.
        /// </summary>
        public RidRestriction(string key, string value) {
            // Both null and empty keys are rejected, although the message names only null. Any
            // other string is accepted, including keys outside the standard set above.
            if (string.IsNullOrEmpty(key)) {
                throw new System.Exception("RID restriction 'key' cannot be null.");
            }
            // Key has a private setter, so this is its only assignment and it stays fixed and
            // non-empty for the life of the object.
            this.Key = key;
            // Value may be null, which the one-argument constructor always passes. Unlike Key, it
            // can be reassigned later.
            this.Value = value;
        }
    }
}
