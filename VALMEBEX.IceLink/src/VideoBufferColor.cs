namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Provides information about color.
    /// </summary>
    public class VideoBufferColor
    {
        /// <summary>
        /// Creates a new color structure with the provided data.
        /// </summary>
        /// <param name="r">The red byte.</param>
        /// <param name="g">The green byte.</param>
        /// <param name="b">The blue byte.</param>
        public VideoBufferColor(int r, int g, int b)
        {
            // Values are stored as given, with no clamping to 0..255.
            R = r;
            B = b;
            G = g;
        }

        /// <summary>
        /// Creates a new color structure extracted from the given value.
        /// </summary>
        /// <param name="hexColor">The color.</param>
        public VideoBufferColor(int hexColor)
        {
            // Unpacks 0xRRGGBB into its three channels; for example 0x3366CC gives R 0x33, G 0x66,
            // B 0xCC. Bits above 24 are ignored.
            R = (hexColor >> 16) & 0xff;
            G = (hexColor >> 8) & 0xff;
            B = hexColor & 0xff;
        }

        /// <summary>
        /// Gets the red hex color.
        /// </summary>
        public static VideoBufferColor Red => new VideoBufferColor(0xFF0000);

        /// <summary>
        /// Gets the green hex color.
        /// </summary>
        public static VideoBufferColor Green => new VideoBufferColor(0xFF00);

        /// <summary>
        /// Gets the blue hex color.
        /// </summary>
        public static VideoBufferColor Blue => new VideoBufferColor(0xFF);

        /// <summary>
        /// Gets the white hex color.
        /// </summary>
        public static VideoBufferColor White => new VideoBufferColor(0xFFFFFF);

        /// <summary>
        /// Gets the black hex color.
        /// </summary>
        public static VideoBufferColor Black => new VideoBufferColor(0x0);

        /// <summary>
        /// Gets the red value.
        /// </summary>
        public int R
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the green value.
        /// </summary>
        public int G
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the blue value.
        /// </summary>
        public int B
        {
            get;
            private set;
        }
    }
}
