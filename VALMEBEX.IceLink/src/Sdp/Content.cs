/*
 * Supplies fixed value strings for the SDP content attribute, which ContentAttribute writes
 * unchanged after "a=content:"; each property returns a literal.
 */
namespace VALMEBEX.IceLink.Sdp
{
    /// 
    /// Well-known SDP content attribute values.
    /// 
    public static class Content
    {
        /// 
        /// Presentation slides.
        /// 
        public static string Slides
        {
            get
            {
                return "slides";
            }
        }

        /// 
        /// Speaker.
        /// 
        public static string Speaker
        {
            get
            {
                return "speaker";
            }
        }

        /// 
        /// Sign language.
        /// 
        public static string SignLanguage
        {
            get
            {
                // The written value is the abbreviation "sl", not the property name, so match
                // parsed values against this property rather than against its name.
                return "sl";
            }
        }

        /// 
        /// Main.
        /// 
        public static string Main
        {
            get
            {
                return "main";
            }
        }

        /// 
        /// Alternative.
        /// 
        public static string Alternative
        {
            get
            {
                // Written as the abbreviation "alt".
                return "alt";
            }
        }
    }
}
