namespace VALMEBEX.IceLink.Sdp
{
    /// 
    /// Well-known conference types.
    /// 
    public static class ConferenceType
    {
        /// 
        /// Gets a value indicating that the session is a multicast broadcast-only session.
        /// 
        /// 
        /// The type.
        /// 
        public static string Broadcast
        {
            get
            {
                // These are the values of the "type" attribute. They are written verbatim and are
                // lowercase except for "H332".
                return "broadcast";
            }
        }

        /// 
        /// Gets a value indicating that the session is a multicast or unicast conference with many participants.
        /// 
        /// 
        /// The type.
        /// 
        public static string Meeting
        {
            get
            {
                return "meeting";
            }
        }

        /// 
        /// Gets a value indicating that the session is a multicast conference with limited participants managed by a floor control mechanism.
        /// 
        /// 
        /// The type.
        /// 
        public static string Moderated
        {
            get
            {
                return "moderated";
            }
        }

        /// 
        /// Gets a value indicating that a multicast session that is for testing purposes.
        /// 
        /// 
        /// The type.
        /// 
        public static string Test
        {
            get
            {
                return "test";
            }
        }

        /// 
        /// Gets a value indicating that a H.332 session where the endpoints are capable of both multicast and unicast is desired.
        /// 
        /// 
        /// The type.
        /// 
        public static string H332
        {
            get
            {
                // Uppercase, unlike the other conference types, so code that normalises case will
                // no longer match this value.
                return "H332";
            }
        }
    }
}
