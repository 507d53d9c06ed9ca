namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A certificate fingerprint as SDP carries it: the hash algorithm ("sha-256") and the value
    /// (hexadecimal bytes, colons allowed).
    /// </summary>
    public class DtlsFingerprint
    {
        /// <summary>
        /// The hash algorithm.
        /// </summary>
        public string Algorithm { get; private set; }

        /// <summary>
        /// The fingerprint value.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Creates a fingerprint.
        /// </summary>
        public DtlsFingerprint(string algorithm, string value)
        {
            Algorithm = algorithm;
            Value = value;
        }
    }
}
