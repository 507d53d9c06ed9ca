namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Enumeration of string for OrientationAttribute.Orientation values.
    /// </summary>
    public static class Orientation
    {
        /// <summary>
        /// Portrait orientation string constant.
        /// </summary>
        public static string Portrait
        {
            // These strings are the values OrientationAttribute expects, though the attribute
            // itself does not check them.
            get { return "portrait"; }
        }

        /// <summary>
        /// Landscape orientation string constant.
        /// </summary>
        public static string Landscape
        {
            get { return "landscape"; }
        }

        /// <summary>
        /// Seascape orientation string constant.
        /// </summary>
        public static string Seascape
        {
            // Seascape is landscape rotated the other way.
            get { return "seascape"; }
        }
    }
}
