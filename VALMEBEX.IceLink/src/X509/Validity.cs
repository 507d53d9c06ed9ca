namespace VALMEBEX.IceLink.X509 {
    /// <summary>
    /// A wrapper for a time period.
    /// </summary>
    internal class Validity {

        /// <summary>
        /// Gets or sets the beginning of the time period.
        /// </summary>
        public Time NotBefore { get; set; }

        /// <summary>
        /// Gets or sets the end of the time period.
        /// </summary>
        public Time NotAfter { get; set; }

        /// <summary>
        /// Constructs a validity.
        /// </summary>
        public Validity() {
        }

        /// <summary>
        /// Constructs a validity from a time period.
        /// </summary>
        /// <param name="notBefore">The beginning of the time period.</param>
        /// <param name="notAfter">The end of the time period.</param>
        public Validity(Time notBefore, Time notAfter) {
            // No check is made that notBefore precedes notAfter, or that either is non-null.
            NotBefore = notBefore;
            NotAfter = notAfter;
        }

        /// <summary>
        /// Converts the time period to ASN.1.
        /// </summary>
        public ASN1Sequence ToAsn1() {
            // Both times must be set, or this throws; the start is always written before the end.
            return new ASN1Sequence(
                NotBefore.ToAsn1(),
                NotAfter.ToAsn1()
            );
        }

        /// <summary>
        /// Gets the time period from ASN.1.
        /// </summary>
        /// <param name="any">The ASN.1 structure.</param>
        /// <returns></returns>
        public static Validity FromAsn1(ASN1Any any) {
            ASN1Sequence a = any as ASN1Sequence;
            if (a == null) { return null; }
            // Fewer than two elements gives null; extra elements are ignored. Either time is null
            // when its element is neither UtcTime nor GeneralizedTime.
            if (a.Values.Length < 2) { return null; }
            return new Validity() {
                NotBefore = Time.FromAsn1(a.Values[0]),
                NotAfter = Time.FromAsn1(a.Values[1])
            };
        }

    }
}
