using System.Linq;

namespace VALMEBEX.IceLink.Stun
{
    /// <summary>
    /// Utilities to help with the STUN protocol.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// The key is the MD5 of "username:realm:password", so any change in case or spacing in any
        /// part produces a different key. Only colons separate the parts.
        /// </summary>
        public static byte[] CreateLongTermKey(string username, string realm, string password)
        {
            // - From RFC 5389 (https://tools.ietf.org/html/rfc5389#section-15.4).
            // - key = MD5(username ":" realm ":" SASLprep(password))
            var bytes = string.Format("{0}:{1}:{2}", username, realm, password);
            return HashContextBase.Compute(HashType.Md5, bytes).ToArray();
        }

        /// <summary>
        /// The password is used as raw UTF-8 bytes, with no hashing applied.
        /// </summary>
        public static byte[] CreateShortTermKey(string password)
        {
            // - From RFC 5389 (https://tools.ietf.org/html/rfc5389#section-15.4).
            // - key = SASLprep(password)
            return Utf8.Encode(password);
        }
    }
}
