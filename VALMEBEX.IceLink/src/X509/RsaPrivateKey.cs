/*
 * Holds an RSA private key's components as big-endian byte arrays and converts them to and from an
 * ASN.1 sequence of nine integers: the version followed by eight components. Setters pass values
 * through Lengthen and getters pass them through Trim. As a result, the stored arrays feed ToAsn1
 * directly, while callers see values without the sign byte. PublicExponent is the exception,
 * stored and returned exactly as given.
 */
using System;
using Any = VALMEBEX.IceLink.ASN1Any;
using Integer = VALMEBEX.IceLink.ASN1Integer;
using Sequence = VALMEBEX.IceLink.ASN1Sequence;

namespace VALMEBEX.IceLink.X509
{
    /// <summary>
    /// An RSA private key; most fields are kept with a leading zero byte where their top bit is set
    /// so that they encode as positive integers.
    /// </summary>
    internal class RsaPrivateKey
    {
        /// <summary>
        /// The backing fields hold the padded form, and ToAsn1 writes them directly without going
        /// through the trimming getters.
        /// </summary>
        private byte[] _Modulus;
        private byte[] _PublicExponent;
        private byte[] _PrivateExponent;
        private byte[] _Prime1;
        private byte[] _Prime2;
        private byte[] _Exponent1;
        private byte[] _Exponent2;
        private byte[] _Coefficient;
        
        public int Version { get; set; }

        public byte[] Modulus
        {
            get { return Trim(_Modulus); }
            set { _Modulus = Lengthen(value); }
        }

        public byte[] PublicExponent
        {
            // Unlike the other components, this one is stored and returned unchanged.
            get { return _PublicExponent; }
            set { _PublicExponent = value; }
        }

        public byte[] PrivateExponent
        {
            get { return Trim(_PrivateExponent); }
            set { _PrivateExponent = Lengthen(value); }
        }

        public byte[] Prime1
        {
            get { return Trim(_Prime1); }
            set { _Prime1 = Lengthen(value); }
        }

        public byte[] Prime2
        {
            get { return Trim(_Prime2); }
            set { _Prime2 = Lengthen(value); }
        }

        public byte[] Exponent1
        {
            get { return Trim(_Exponent1); }
            set { _Exponent1 = Lengthen(value); }
        }

        public byte[] Exponent2
        {
            get { return Trim(_Exponent2); }
            set { _Exponent2 = Lengthen(value); }
        }

        public byte[] Coefficient
        {
            get { return Trim(_Coefficient); }
            set { _Coefficient = Lengthen(value); }
        }
        
        public RsaPrivateKey()
        {
            Version = 0;
        }

        public RsaPrivateKey(byte[] modulus, byte[] publicExponent, byte[] privateExponent, byte[] prime1, byte[] prime2, byte[] exponent1, byte[] exponent2, byte[] coefficient)
            : this()
        {
            // Each assignment goes through a property setter, so every component except
            // PublicExponent is padded on the way in.
            Modulus = modulus;
            PublicExponent = publicExponent;
            PrivateExponent = privateExponent;
            Prime1 = prime1;
            Prime2 = prime2;
            Exponent1 = exponent1;
            Exponent2 = exponent2;
            Coefficient = coefficient;
        }

        /// <summary>
        /// Drops a leading zero only when the next byte has its top bit set, so a 257-byte modulus
        /// starting with 00 80 returns 256 bytes.
        /// </summary>
        private static byte[] Trim(byte[] block)
        {
            if (block == null) return null;
            // Example: the bytes 00 7F are kept as they are, because 7F lacks the top bit; a
            // single byte 00 is also kept, since the length must exceed 1.
            if (block.Length > 1 && block[0] == 0 && (block[1] & 0x80) == 0x80)
            {
                block = BitAssistant.SubArray(block, 1);
            }
            return block;
        }

        /// <summary>
        /// Prepends a zero to values whose top bit is set, so 256 bytes starting with 80 become 257;
        /// other input is stored unchanged.
        /// </summary>
        private static byte[] Lengthen(byte[] block)
        {
            if (block == null) return null;
            // An empty array also gets a byte and becomes the single byte 00, which Trim later
            // returns unchanged.
            if (block.Length == 0 || (block[0] & 0x80) == 0x80)
            {
                var paddedBlock = new byte[block.Length + 1];
                paddedBlock[0] = 0;
                BitAssistant.Copy(block, 0, paddedBlock, 1, block.Length);
                block = paddedBlock;
            }
            return block;
        }

        public Sequence ToAsn1()
        {
            // The order here matches the indexes FromAsn1 reads.
            return new Sequence(new Any[] { 
                                            new Integer(Version),
                                            new Integer(_Modulus),
                                            new Integer(_PublicExponent),
                                            new Integer(_PrivateExponent),
                                            new Integer(_Prime1),
                                            new Integer(_Prime2),
                                            new Integer(_Exponent1),
                                            new Integer(_Exponent2),
                                            new Integer(_Coefficient) });
        }

        public static RsaPrivateKey FromAsn1(ASN1Any any)
        {
            var seq = any as Sequence;
            if (seq == null) return null;
            // Exactly nine elements are required; any other count returns null.
            if (seq.Values.Length != 9) return null;
            // Values pass through the setters, so a parsed modulus that already carries its zero
            // sign byte is stored unchanged, while one without it is padded.
            return new RsaPrivateKey()
            {
                Version = (int)(seq.Values[0] as Integer).LongValue,
                Modulus = (seq.Values[1] as Integer).Value,
                PublicExponent = (seq.Values[2] as Integer).Value,
                PrivateExponent = (seq.Values[3] as Integer).Value,
                Prime1 = (seq.Values[4] as Integer).Value,
                Prime2 = (seq.Values[5] as Integer).Value,
                Exponent1 = (seq.Values[6] as Integer).Value,
                Exponent2 = (seq.Values[7] as Integer).Value,
                Coefficient = (seq.Values[8] as Integer).Value,
            };
        }
    }
}
