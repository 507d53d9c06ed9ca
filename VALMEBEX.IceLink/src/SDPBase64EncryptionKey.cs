using System;
using System.Text;

namespace VALMEBEX.IceLink {
    /// <summary>
    /// The Base64 encryption key method.
    /// </summary>
    public class SDPBase64EncryptionKey : SDPEncryptionKey {
        /// <summary>
        /// Constructs a SDPBase64EncryptionKey instance.
        /// </summary>
        /// <param name="encodedEncryptionKey">
        /// The encoded encryption key.
        /// </param>
        public SDPBase64EncryptionKey(String encodedEncryptionKey) {
            // Checked here because the value is appended verbatim when serialized.
            if (encodedEncryptionKey == null) {
                throw new Exception("encodedEncryptionKey cannot be null.");
            }

            EncodedEncryptionKey = encodedEncryptionKey;
        }

        /// <summary>
        /// Gets the Base64 encoded encryption key.
        /// </summary>
        /// <value>
        /// The Base64 encoded encryption key.
        /// </value>
        public String EncodedEncryptionKey {
            get;
            private set;
        }

        /// <summary>
        /// Internal method that returns a serialized encryption key method and value.
        /// </summary>
        /// <returns>
        /// The serialized encryption key method and value.
        /// </returns>
        internal override String GetMethodAndValue() {
			// Writes "base64:" plus the stored text as given; the text is not validated or
			// re-encoded.
			StringBuilder result = new StringBuilder();
			result.Append("base64:");
			result.Append(EncodedEncryptionKey);
			return result.ToString();
		}
	}
}
