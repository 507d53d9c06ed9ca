/*
 * Exposes signature algorithm object identifiers for the RSA, DSA and ECDSA variants as arrays of
 * arcs. Each getter builds a new long[] on every read, so a caller can change its copy without
 * affecting later reads. Two reads are never the same reference, so identifiers have to be
 * compared element by element.
 */
namespace VALMEBEX.IceLink.X509 {
    /// <summary>
    /// Signature algorithms
    /// </summary>
    internal class SignatureAlgorithm {

        /// <summary>
        /// 1.2.840.113549.1.1.2
        /// </summary>
        public static long[] Md2WithRsaEncryption {
            // The RSA identifiers share the six-arc prefix 1, 2, 840, 113549, 1, 1 and differ only
            // in their last arc.
            get { return new long[] { 1, 2, 840, 113549, 1, 1, 2 }; }
        }

        /// <summary>
        /// 1.2.840.113549.1.1.4
        /// </summary>
        public static long[] Md5WithRsaEncryption {
            get { return new long[] { 1, 2, 840, 113549, 1, 1, 4 }; }
        }

        /// <summary>
        /// 1.2.840.113549.1.1.5
        /// </summary>
        public static long[] Sha1WithRsaEncryption {
            get { return new long[] { 1, 2, 840, 113549, 1, 1, 5 }; }
        }

        /// <summary>
        /// 1.2.840.113549.1.1.11
        /// </summary>
        public static long[] Sha256WithRsaEncryption {
            // The final arcs are not contiguous: the RSA list jumps from 5 to 11, so incrementing
            // the last arc of one identifier does not always give another listed one.
            get { return new long[] { 1, 2, 840, 113549, 1, 1, 11 }; }
        }

        /// <summary>
        /// 1.2.840.113549.1.1.12
        /// </summary>
        public static long[] Sha384WithRsaEncryption {
            get { return new long[] { 1, 2, 840, 113549, 1, 1, 12 }; }
        }

        /// <summary>
        /// 1.2.840.113549.1.1.13
        /// </summary>
        public static long[] Sha512WithRsaEncryption {
            get { return new long[] { 1, 2, 840, 113549, 1, 1, 13 }; }
        }

        /// <summary>
        /// 1.2.840.10040.4.3
        /// </summary>
        public static long[] DsaWithSha1 {
            // Only six arcs long, unlike the nine-arc DSA identifiers below, so code must not
            // assume one fixed length per algorithm family.
            get { return new long[] { 1, 2, 840, 10040, 4, 3 }; }
        }

        /// <summary>
        /// 2.16.840.1.101.3.4.3.1
        /// </summary>
        public static long[] DsaWithSha224 {
            get { return new long[] { 2, 16, 840, 1, 101, 3, 4, 3, 1 }; }
        }

        /// <summary>
        /// 2.16.840.1.101.3.4.3.2
        /// </summary>
        public static long[] DsaWithSha256 {
            get { return new long[] { 2, 16, 840, 1, 101, 3, 4, 3, 2 }; }
        }

        /// <summary>
        /// 1.2.840.10045.4.1
        /// </summary>
        public static long[] EcdsaWithSha1 {
            // Six arcs long, while the other ECDSA identifiers have seven and share the prefix 1,
            // 2, 840, 10045, 4, 3.
            get { return new long[] { 1, 2, 840, 10045, 4, 1 }; }
        }

        /// <summary>
        /// 1.2.840.10045.4.3.1
        /// </summary>
        public static long[] EcdsaWithSha224 {
            get { return new long[] { 1, 2, 840, 10045, 4, 3, 1 }; }
        }

        /// <summary>
        /// 1.2.840.10045.4.3.2
        /// </summary>
        public static long[] EcdsaWithSha256 {
            get { return new long[] { 1, 2, 840, 10045, 4, 3, 2 }; }
        }

        /// <summary>
        /// 1.2.840.10045.4.3.3
        /// </summary>
        public static long[] EcdsaWithSha384 {
            get { return new long[] { 1, 2, 840, 10045, 4, 3, 3 }; }
        }

        /// <summary>
        /// 1.2.840.10045.4.3.4
        /// </summary>
        public static long[] EcdsaWithSha512 {
            get { return new long[] { 1, 2, 840, 10045, 4, 3, 4 }; }
        }

    }
}
