/*
 * Parses and renders an SDP "k=" line. Parse drops the two-character prefix, splits the rest into
 * method and value at the first colon, and picks a subclass by method name. It returns null for an
 * unknown method or for a URI that cannot be built. ToString rebuilds the line from the subclass's
 * GetMethodAndValue.
 */
using System;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents an encryption key.
    /// </summary>
    public abstract class EncryptionKey
    {
        internal abstract string GetMethodAndValue();

        /// <summary>
        /// Parses an encryption key.
        /// </summary>
        /// <param name="s">A string to parse.</param>
        public static EncryptionKey Parse(string s)
        {
            s = s.Substring(2);
            int firstColonIndex = s.IndexOf(":");
            string method, value;
            if (firstColonIndex == -1)
            {
                method = s;
                value = null;
            }
            else
            {
                method = s.Substring(0, firstColonIndex);
                value = s.Substring(firstColonIndex + 1);
            }

            switch (method)
            {
                case "clear":
                    return new ClearEncryptionKey(value);
                case "base64":
                    return new Base64EncryptionKey(value);
                case "uri":
                    // A missing or malformed value makes the Uri constructor throw, and that is
                    // turned into a null result instead of an exception.
                    try
                    {
                        return new UriEncryptionKey(new Uri(value));
                    }
                    catch
                    {
                        return null;
                    }
                case "prompt":
                    return new PromptEncryptionKey();
                default:
                    return null;
            }
        }

        public override string ToString()
        {
            return "k=" + GetMethodAndValue();
        }
    }
}
