/*
 * Static getters for HMAC algorithm identifiers: 1 for SHA-1, 3 for SHA-256.
 */
namespace VALMEBEX.IceLink
{
    internal class SCTPHMACIdentifier
    {
        public SCTPHMACIdentifier()
        { }

        public static int SHA1 { get { return 1; } }
        public static int SHA256 { get { return 3; } }
    }
}
