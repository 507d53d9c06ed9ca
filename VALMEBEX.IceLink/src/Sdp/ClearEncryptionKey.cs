using System;
using System.Text;

namespace VALMEBEX.IceLink.Sdp
{
    /// 
    /// Describes a clear encryption key that requires no further processing.
    /// 
    public class ClearEncryptionKey : EncryptionKey
    {
        /// 
        /// The encryption key.
        /// 
        public string EncryptionKey
        {
            get;
            private set;
        }

        /// 
        /// Constructs a clear encryption key.
        /// 
        /// A clear encryption key.
        public ClearEncryptionKey(string encryptionKey)
        {
            // Only null is rejected; the key text is stored and written as is.
            if (encryptionKey == null)
            {
                throw new Exception("encryptionKey cannot be null.");
            }
            EncryptionKey = encryptionKey;
        }

        /// <summary>
        /// Produces "clear:" followed by the key text unchanged, so the key appears in plain text
        /// wherever the SDP is stored or sent.
        /// </summary>
        internal override string GetMethodAndValue()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("clear:");
            builder.Append(EncryptionKey);
            return builder.ToString();
        }
    }
}
