using System;
using System.Text;

namespace VALMEBEX.IceLink {
    /// <summary>
    /// The URI encryption key method.
    /// </summary>
    public class SDPUriEncryptionKey : SDPEncryptionKey {
        /// <summary>
        /// Constructs a SDPUriEncryptionKey instance.
        /// </summary>
        /// <param name="uri">
        /// The URI to an encryption key.
        /// </param>
        public SDPUriEncryptionKey(Uri uri) {
            // Checked here because GetMethodAndValue dereferences Uri.
            if (uri == null) {
                throw new Exception("uri cannot be null.");
            }

            Uri = uri;
        }

        /// <summary>
        /// Gets the URI to an encryption key.
        /// </summary>
        /// <value>
        /// The URI to an encryption key.
        /// </value>
        public Uri Uri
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
			StringBuilder result = new StringBuilder();
			result.Append("uri:");
			result.Append(Uri.ToString());
			return result.ToString();
		}
	}
}
