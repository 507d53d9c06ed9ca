namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents the type of RTCP SDES item.
    /// </summary>
    public class SdesItemType
    {
        /// <summary>
        /// END
        /// </summary>
        public static byte Null
        {
            // A value of 0 marks the end of a chunk's item list, not a real item.
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// CNAME
        /// </summary>
        public static byte CanonicalName
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// NAME
        /// </summary>
        public static byte UserName
        {
            get
            {
                return 2;
            }
        }

        /// <summary>
        /// EMAIL
        /// </summary>
        public static byte EmailAddress
        {
            get
            {
                return 3;
            }
        }

        /// <summary>
        /// PHONE
        /// </summary>
        public static byte PhoneNumber
        {
            get
            {
                return 4;
            }
        }

        /// <summary>
        /// LOC
        /// </summary>
        public static byte Location
        {
            get
            {
                return 5;
            }
        }

        /// <summary>
        /// TOOL
        /// </summary>
        public static byte ToolName
        {
            get
            {
                return 6;
            }
        }

        /// <summary>
        /// NOTE
        /// </summary>
        public static byte Notice
        {
            get
            {
                return 7;
            }
        }

        /// <summary>
        /// PRIV
        /// </summary>
        public static byte PrivateExtensions
        {
            get
            {
                return 8;
            }
        }

        /// <summary>
        /// RTP Stream Id
        /// </summary>
        public static byte RtpStreamId
        {
            // Codes 9 to 11 and 14 have no name here. Items with those codes still parse, but no
            // property here identifies them.
            get
            {
                return 12;
            }
        }

        /// <summary>
        /// Repaired RTP Stream Id
        /// </summary>
        public static byte RepairedRtpStreamId
        {
            get
            {
                return 13;
            }
        }

        /// <summary>
        /// MID
        /// </summary>
        public static byte Mid
        {
            get
            {
                return 15;
            }
        }
    }
}
