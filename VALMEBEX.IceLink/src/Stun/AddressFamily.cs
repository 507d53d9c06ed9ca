using System;

namespace VALMEBEX.IceLink.Stun {
    /// <summary>
    /// Object that identifies the address range the encoded address belongs to: either IPv4 or IPv6.
    /// </summary>
    /// <remarks>
    /// <para>This object represents the address family, which either identifies the address 
    /// range the encoded address belongs to.  It also, indirectly, 
    /// identifies the address format used when encoding the address itself.</para>
    /// <para>This object is an implementation of the Address Family defined in RFC 5389.</para>
    /// </remarks>
    public class AddressFamily {
        /// <summary>
        /// Gets the IPv4 address family value (1).
        /// </summary>
        public static byte IPv4 {
            get { return 0x01; }
        }
        /// <summary>
        /// Gets the IPv6 address family value (2).
        /// </summary>
        public static byte IPv6 {
            get { return 0x02; }
        }
    }
}
