using System;

namespace VALMEBEX.IceLink {
    /// <summary>
    /// The prompt encryption key method.
    /// </summary>
    public class SDPPromptEncryptionKey : SDPEncryptionKey {
        /// <summary>
        /// Constructs a SDPPromptEncryptionKey instance.
        /// </summary>
        public SDPPromptEncryptionKey() {
        }

        /// <summary>
        /// Internal method that returns a serialized encryption key method and value.
        /// </summary>
        /// <returns>
        /// The serialized encryption key method and value.
        /// </returns>
        internal override String GetMethodAndValue() {
            // Prompt carries no key value, so only the method name is written.
            return "prompt";
		}
	}
}
