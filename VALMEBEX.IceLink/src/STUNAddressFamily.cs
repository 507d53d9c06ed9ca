/*
 * Gives the STUN address family codes as byte values, 0x01 for IPv4 and 0x02 for IPv6, matching
 * the family byte in STUN address attributes.
 */
namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a STUN address family.
    /// </summary>
    public class STUNAddressFamily
    {
        public STUNAddressFamily()
        {
        }

        public static byte IPv4
        {
            get
            {
                return 0x01;
            }
        }

        public static byte IPv6
        {
            get
            {
                return 0x02;
            }
        }
    }
}
