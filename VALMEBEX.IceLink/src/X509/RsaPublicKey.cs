namespace VALMEBEX.IceLink.X509 {
    /// <summary>
    /// A wrapper for holding RSA public key parts.
    /// </summary>
    internal class RsaPublicKey {
        /// <summary>
        /// Always of odd length: Lengthen pads an even-length modulus, so the bytes written by
        /// ToAsn1 can differ from those passed in.
        /// </summary>
        private byte[] _Modulus;
        private byte[] _Exponent;

        /// <summary>
        /// Gets or sets the modulus.
        /// </summary>
        public byte[] Modulus {
            get {
                // Returns the stored bytes minus any single leading zero, so callers see the
                // even-length form that was set.
                return Trim(_Modulus);
            }
            set {
                // A null value throws here, since Lengthen reads its Length.
                _Modulus = Lengthen(value);
            }
        }

        /// <summary>
        /// Gets or sets the exponent.
        /// </summary>
        public byte[] Exponent {
            get {
                return _Exponent;
            }
            set {
                _Exponent = value; 
            }
        }

        /// <summary>
        /// Constructs an RSA public key.
        /// </summary>
        public RsaPublicKey() {
        }

        /// <summary>
        /// Constructs an RSA public key from a modulus and exponent.
        /// </summary>
        /// <param name="modulus">The modulus.</param>
        /// <param name="exponent">The exponent.</param>
        public RsaPublicKey(byte[] modulus, byte[] exponent) {
            Modulus = modulus;
            Exponent = exponent;
        }

        /// <summary>
        /// Drops one leading zero only from an odd-length block, e.g. 257 bytes starting with 0
        /// become 256; all other blocks are returned unchanged.
        /// </summary>
        private static byte[] Trim(byte[] block) {
            if (block.Length % 2 == 1 && block[0] == 0) {
                block = BitAssistant.SubArray(block, 1);
            }
            return block;
        }

        /// <summary>
        /// Prepends one zero byte to an even-length block, e.g. 256 bytes become 257 with byte 0
        /// set to 0; an empty block becomes a single 0.
        /// </summary>
        private static byte[] Lengthen(byte[] block) {
            if (block.Length % 2 == 0) {
                byte[] newBlock = new byte[block.Length + 1];
                newBlock[0] = 0;
                BitAssistant.Copy(block, 0, newBlock, 1, block.Length);
                block = newBlock;
            }
            return block;
        }

        /// <summary>
        /// Converts the RSA public key to ASN.1. Appropriate output can be used in a PKCS#10 certificate signing request.
        /// </summary>
        public ASN1Sequence ToAsn1() {
            // Writes the padded field rather than the trimmed Modulus getter, so the leading zero
            // stays in the INTEGER.
            return new ASN1Sequence(
                new ASN1Integer(_Modulus),
                new ASN1Integer(_Exponent)
            );
        }

        /// <summary>
        /// Gets the RSA public key from ASN.1.
        /// </summary>
        /// <param name="any">The ASN.1 structure.</param>
        /// <returns></returns>
        public static RsaPublicKey FromAsn1(ASN1Any any) {
            ASN1Sequence a = any as ASN1Sequence;
            if (a == null) { return null; }
            // Exactly two elements are required; the casts below throw if either element is not an
            // Integer.
            if (a.Values.Length != 2) { return null; }
            return new RsaPublicKey() {
                Modulus = ((ASN1Integer)a.Values[0]).Value,
                Exponent = ((ASN1Integer)a.Values[1]).Value
            };
        }

    }
}
