/*
 * Holds an RSA public key as modulus and exponent byte arrays and converts it to and from a
 * two-integer sequence. The modulus is padded on set and unpadded on get according to its length
 * parity, while the exponent is kept as given.
 */
namespace VALMEBEX.IceLink
{
    internal class X509RsaPublicKey
    {
        byte[] _Modulus;
        byte[] _Exponent;

        public X509RsaPublicKey()
        {
        }

        public X509RsaPublicKey(byte[] modulus, byte[] exponent)
        {
            Modulus = modulus;
            Exponent = exponent;
        }

        public byte[] Modulus
        {
            get { return Trim(_Modulus); }
            // Stored padded by Lengthen, so ToAsn1 writes the padded bytes.
            set { _Modulus = Lengthen(value); }
        }

        public byte[] Exponent
        {
            get { return _Exponent; }
            set { _Exponent = value; }
        }

        /// <summary>
        /// Drops a leading zero only from an odd-length array, undoing Lengthen: 257 bytes
        /// beginning with 00 become 256.
        /// </summary>
        static byte[] Trim(byte[] block)
        {
            if ((block.Length % 2) == 1 && block[0] == 0x00)
            {
                block = BitAssistant.SubArray(block, 1);
            }
            return block;
        }

        static byte[] Lengthen(byte[] block)
        {
            // Pads only even lengths, so a 256-byte modulus becomes 257 bytes with a zero first;
            // an odd length is stored unchanged.
            if ((block.Length % 2) == 0)
            {
                var blockLonger = new byte[block.Length + 1];
                blockLonger[0] = 0x00;
                BitAssistant.Copy(block, 0, blockLonger, 1, block.Length);
                block = blockLonger;
            }
            return block;
        }

        public ASN1Sequence ToAsn1()
        {
            return new ASN1Sequence(new ASN1Any[] { new ASN1Integer(_Modulus), new ASN1Integer(_Exponent) });
        }

        public static X509RsaPublicKey FromAsn1(ASN1Any any)
        {
            var asn1 = any as ASN1Sequence;
            if (asn1 == null)
            {
                return null;
            }
            // Exactly two elements are required.
            if (asn1.Values.Length != 2)
            {
                return null;
            }
            // Parsed values go through the setters, so a parsed modulus is padded the same way as
            // a supplied one.
            return new X509RsaPublicKey()
            {
                Modulus = ((ASN1Integer)asn1.Values[0]).Value, Exponent = ((ASN1Integer)asn1.Values[1]).Value
            };
        }
    }
}
