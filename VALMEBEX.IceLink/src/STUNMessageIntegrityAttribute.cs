using System;
using System.Security.Cryptography;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN MESSAGE-INTEGRITY attribute: an HMAC-SHA1 over the message bytes preceding it.
    /// </summary>
    public class STUNMessageIntegrityAttribute : STUNAttribute
    {
        private STUNMessageIntegrityAttribute() { }

        /// <summary>
        /// Creates a new instance for writing.
        /// </summary>
        /// <param name="key">The short-term or long-term key.</param>
        public STUNMessageIntegrityAttribute(byte[] key)
        {
            Key = key;
        }

        private byte[] Key { get; set; }

        /// <summary>
        /// The received HMAC (parsed instances only).
        /// </summary>
        public byte[] Hmac { get; private set; }

        /// <summary>
        /// The message bytes that precede this attribute, with the header length set to end after it.
        /// </summary>
        private byte[] MessageBytes { get; set; }

        /// <summary>
        /// Checks the received HMAC against the one computed with the given key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>true if the message was signed with the key.</returns>
        public bool IsValid(byte[] key)
        {
            if (Hmac == null || MessageBytes == null || key == null)
            {
                return false;
            }
            byte[] hmac = ComputeHmac(key, MessageBytes);
            if (hmac.Length != Hmac.Length)
            {
                return false;
            }
            for (int i = 0; i < hmac.Length; i++)
            {
                if (hmac[i] != Hmac[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static byte[] ComputeHmac(byte[] key, byte[] messageBytes)
        {
            using (HMACSHA1 hmac = new HMACSHA1(key))
            {
                return hmac.ComputeHash(messageBytes);
            }
        }

        #region Serialization

        /// <summary>
        /// Gets an attribute from value bytes.
        /// </summary>
        /// <param name="valueBytes">The value bytes.</param>
        /// <param name="messageBytes">The message bytes preceding the attribute.</param>
        /// <returns>The STUN attribute.</returns>
        public static STUNMessageIntegrityAttribute FromValueBytes(byte[] valueBytes, byte[] messageBytes)
        {
            return new STUNMessageIntegrityAttribute()
            {
                Hmac = valueBytes,
                MessageBytes = messageBytes
            };
        }

        /// <summary>
        /// Gets the attribute bytes for a message whose preceding bytes (header length already
        /// counting this attribute) are given.
        /// </summary>
        internal byte[] GetBytes(byte[] messageBytes)
        {
            if (Key == null)
            {
                throw new Exception("A key must be set before writing a message-integrity attribute.");
            }
            MessageBytes = messageBytes;
            Hmac = ComputeHmac(Key, messageBytes);
            return GetBytes();
        }

        internal override byte[] GetValueBytes()
        {
            return Hmac ?? new byte[20];
        }

        #endregion

        /// <summary>
        /// A string representation of the object.
        /// </summary>
        /// <returns>The string.</returns>
        public override string ToString()
        {
            return "MESSAGE-INTEGRITY";
        }
    }
}
