namespace VALMEBEX.IceLink.X509 {
    /// <summary>
    /// A wrapper for holding the algorithm and subject public key.
    /// </summary>
    internal class SubjectPublicKeyInfo {
        /// <summary>
        /// Gets or sets the algorithm.
        /// </summary>
        public AlgorithmIdentifier Algorithm { get; set; }

        /// <summary>
        /// Gets or sets the subject public key.
        /// </summary>
        public byte[] SubjectPublicKey { get; set; }

        /// <summary>
        /// Converts the subject public key info to ASN.1.
        /// </summary>
        public ASN1Sequence ToAsn1() {
            // Algorithm must be set, or this throws; the key bytes are always written as a BIT
            // STRING.
            return new ASN1Sequence(
                Algorithm.ToAsn1(),
                new ASN1BitString(SubjectPublicKey)
            );
        }

        /// <summary>
        /// Gets the subject public key info from ASN.1.
        /// </summary>
        /// <param name="any">The ASN.1 structure.</param>
        /// <returns></returns>
        public static SubjectPublicKeyInfo FromAsn1(ASN1Any any) {
            ASN1Sequence a = any as ASN1Sequence;
            if (a == null) { return null; }
            // Extra elements are ignored; the cast throws if the second element is not a
            // BitString.
            if (a.Values.Length < 2) { return null; }
            return new SubjectPublicKeyInfo() {
                Algorithm = AlgorithmIdentifier.FromAsn1(a.Values[0]),
                SubjectPublicKey = ((ASN1BitString)a.Values[1]).ValueBytes
            };
        }

    }
}
