using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A DTLS certificate fingerprint ("a=fingerprint:hash-function fingerprint").
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc4572#section-5">RFC 4572 Section 5</a> for more information.
    /// Session/media attribute.
    /// </remarks>
    public class SDPFingerprintAttribute : SDPAttribute
    {
        /// <summary>
        /// Creates a fingerprint attribute.
        /// </summary>
        /// <param name="hashFunction">The hash function (e.g. "sha-256").</param>
        /// <param name="fingerprint">The fingerprint (upper-case hex bytes joined by colons).</param>
        public SDPFingerprintAttribute(string hashFunction, string fingerprint)
        {
            if (hashFunction == null) { throw new Exception("hashFunction cannot be null."); }
            if (fingerprint == null) { throw new Exception("fingerprint cannot be null."); }

            HashFunction = hashFunction;
            Fingerprint = fingerprint;
        }

        /// <summary>
        /// Gets the hash function.
        /// </summary>
        public string HashFunction { get; private set; }

        /// <summary>
        /// Gets the fingerprint.
        /// </summary>
        public string Fingerprint { get; private set; }

        /// <summary>
        /// Creates an attribute of this type from the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The attribute.</returns>
        public static SDPFingerprintAttribute FromValue(string value)
        {
            int spaceIndex = value.IndexOf(" ");
            if (spaceIndex == -1)
            {
                throw new Exception("Invalid fingerprint attribute value.");
            }
            return new SDPFingerprintAttribute(value.Substring(0, spaceIndex), value.Substring(spaceIndex + 1).Trim());
        }

        internal override string GetValue()
        {
            return HashFunction + " " + Fingerprint;
        }
    }
}
