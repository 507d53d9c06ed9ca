using System;

namespace VALMEBEX.IceLink {
    /// <summary>
    /// A static class that describes the type of the received a=type attribute.
    /// </summary>
    public static class SDPConferenceType
    {
        /// <summary>
        /// Gets the string that indicates that a broadcast conference is expected.
        /// </summary>
        /// <value>
        /// The string that indicates that a broadcast conference is expected.
        /// </value>
        public static String Broadcast
        {
            // Each property returns a fixed lowercase token used as an a=type value.
            get
            {
                return "broadcast";
            }
        }

        /// <summary>
        /// Gets the string that indicates that a meeting conference is expected.
        /// </summary>
        /// <value>
        /// The string that indicates that a meeting conference is expected.
        /// </value>
        public static String Meeting
        {
            get
            {
                return "meeting";
            }
        }

        /// <summary>
        /// Gets the string that indicates that a moderated conference is expected.
        /// </summary>
        /// <value>
        /// The string that indicates that a moderated conference is expected.
        /// </value>
        public static String Moderated
        {
            get
            {
                return "moderated";
            }
        }

        /// <summary>
        /// Gets the string that indicates that a test conference is expected.
        /// </summary>
        /// <value>
        /// The string that indicates that a test conference is expected.
        /// </value>
        public static String Test
        {
            get
            {
                return "test";
            }
        }

        /// <summary>
        /// Gets the string that indicates that a H332 conference is expected.
        /// </summary>
        /// <value>
        /// The string that indicates that a H332 conference is expected.
        /// </value>
        public static String H332
        {
            // Unlike the other tokens this one is uppercase, so case-sensitive comparisons must
            // use it exactly.
            get
            {
                return "H332";
            }
        }
    }
}
