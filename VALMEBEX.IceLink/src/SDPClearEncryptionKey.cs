using System;
using System.Text;

namespace VALMEBEX.IceLink {
    /// <summary>
    /// The clear encryption key method.
    /// </summary>
    public class SDPClearEncryptionKey : SDPEncryptionKey {
        /// <summary>
        /// Constructs a SDPClearEncryptionKey instance.
        /// </summary>
        /// <param name="encryptionKey">
        /// The clear encryption key.
        /// </param>
        public SDPClearEncryptionKey(String encryptionKey) {
            // Checked here because the key is appended verbatim when serialized.
            if (encryptionKey == null) {
                throw new Exception("encryptionKey cannot be null.");
            }

            EncryptionKey = encryptionKey;
        }

        /// <summary>
        /// Gets the clear encryption key.
        /// </summary>
        /// <value>
        /// The clear encryption key.
        /// </value>
        public String EncryptionKey
        {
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
			// Writes "clear:" plus the key unchanged, so the key appears in plain text in the
			// output.
			StringBuilder result = new StringBuilder();
			result.Append("clear:");
			result.Append(EncryptionKey);
			return result.ToString();
		}
	}
}
