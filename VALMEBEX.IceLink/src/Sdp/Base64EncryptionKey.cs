using System;
using System.Text;

namespace VALMEBEX.IceLink.Sdp
{
    /// 
    /// Describes an encryption key that is Base64 encoded.
    /// 
    public class Base64EncryptionKey : EncryptionKey
    {
        /// 
        /// The encoded key.
        /// 
        public string EncodedEncryptionKey
        {
            get;
            private set;
        }

        /// 
        /// Constructs a Base64-encoded encryption key.
        /// 
        /// A Base64-encoded encryption key.
        public Base64EncryptionKey(string encodedEncryptionKey)
        {
            // A null key throws, but an empty string is accepted; the text is not checked to be
            // valid Base64.
            if (encodedEncryptionKey == null)
            {
                throw new Exception("encodedEncryptionKey cannot be null.");
            }
            EncodedEncryptionKey = encodedEncryptionKey;
        }

        /// <summary>
        /// Produces "base64:" followed by the encoded text, with no decoding or re-encoding.
        /// </summary>
        internal override string GetMethodAndValue()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("base64:");
            builder.Append(EncodedEncryptionKey);
            return builder.ToString();
        }
    }
}
