using System;
using System.Linq.Expressions;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Assists with working with STUN messages (exceptions, authentication, etc.).
    /// </summary>
    public static class STUN
    {
        /// <summary>
        /// Creates the long term key.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="realm">The realm.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        public static byte[] CreateLongTermKey(string username, string realm, string password)
        {
            // Example: "alice", "example", "pw" gives the input "alice:example:pw", hashed to a
            // 16-byte key.
            string s = String.Format("{0}:{1}:{2}", username, realm, password);
            byte[] hash = Crypto.GetMd5Hash(s); // Must use the MD5 hash here.
            return hash;
        }

        /// <summary>
        /// Creates the short term key.
        /// </summary>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        public static byte[] CreateShortTermKey(string password)
        {
            // The short-term key is just the password's UTF-8 bytes, with no hashing.
            return Encoding.UTF8.GetBytes(password);
        }
    }
}
