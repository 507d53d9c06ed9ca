using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The base encryption key.
    /// </summary>
    public abstract class SDPEncryptionKey
    {
        /// <summary>
        /// Gets the encryption key as a string.
        /// </summary>
        /// <returns>The encryption key as a string.</returns>
        internal abstract string GetMethodAndValue();

        /// <summary>
        /// Initializes a new instance of the <see cref="VALMEBEX.IceLink.SDPEncryptionKey"/> class.
        /// </summary>
        protected SDPEncryptionKey()
        {
        }

        /// <summary>
        /// Converts a string to an encryption key.
        /// </summary>
        /// <param name="s">The string to convert.</param>
        /// <returns>The converted encryption key.</returns>
        public static SDPEncryptionKey Parse(string s)
        {
            // The "k=" prefix is assumed and dropped without being checked.
            s = s.Substring(2);

            string method;
            string value;
            // Only the first colon splits method from value, so the value can contain colons, for
            // example in a URI.
            int colonIndex = s.IndexOf(":");
            if (colonIndex == -1)
            {
                method = s;
                value = null;
            }
            else
            {
                method = s.Substring(0, colonIndex);
                value = s.Substring(colonIndex + 1);
            }

            switch (method)
            {
                case "clear":
                {
                    return new SDPClearEncryptionKey(value);
                }
                case "base64":
                {
                    return new SDPBase64EncryptionKey(value);
                }
                case "uri":
                {
                    try
                    {
                        // If the value is null or not a valid absolute URI, the exception is
                        // caught and no key is returned.
                        return new SDPUriEncryptionKey(new Uri(value));
                    }
                    catch (Exception)
                    {
                        return null;  
                    }
                }
                case "prompt":
                {
                    // Any value after "prompt:" is ignored.
                    return new SDPPromptEncryptionKey();
                }
                default:
                {
                    // Method names are matched case-sensitively, and an unknown method yields null
                    // rather than an exception.
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets the string representation.
        /// </summary>
        /// <returns>The string representation.</returns>
        public override string ToString()
        {
            return "k=" + GetMethodAndValue();
        }
    }
}
