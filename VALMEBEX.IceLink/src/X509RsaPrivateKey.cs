using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// RSA private key as a nine-integer sequence: version, modulus, both exponents, both primes,
    /// the two CRT exponents and the coefficient.
    /// </summary>
    internal class X509RsaPrivateKey
    {
        byte[] _Modulus;
        byte[] _PublicExponent;
        byte[] _PrivateExponent;
        byte[] _Prime1;
        byte[] _Prime2;
        byte[] _Exponent1;
        byte[] _Exponent2;
        byte[] _Coefficient;

        public X509RsaPrivateKey()
        {
            // Version 0 is the value this type writes for a two-prime key.
            Version = 0;
        }

        public X509RsaPrivateKey(byte[] modulus, byte[] publicExponent, byte[] privateExponent, byte[] prime1, byte[] prime2, byte[] exponent1, byte[] exponent2, byte[] coefficient)
            : this()
        {
            Modulus = modulus;
            PublicExponent = publicExponent;
            PrivateExponent = privateExponent;
            Prime1 = prime1;
            Prime2 = prime2;
            Exponent1 = exponent1;
            Exponent2 = exponent2;
            Coefficient = coefficient;
        }

        public int Version { get; set; }

        /// <summary>
        /// Stored with a leading zero when the top bit is set and returned without it, so callers
        /// see unpadded bytes.
        /// </summary>
        public byte[] Modulus
        {
            get { return Trim(_Modulus); }
            set { _Modulus = Lengthen(value); }
        }

        /// <summary>
        /// The public exponent is stored as given, with no padding applied.
        /// </summary>
        public byte[] PublicExponent
        {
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

        /// <summary>
        /// Drops a leading zero byte only when the next byte has its top bit set. For example 129
        /// bytes starting with 00 80 become 128.
        /// </summary>
        static byte[] Trim(byte[] block)
        {
            // Throws on a null block, and on an empty one via the index.
            if (block[0] == 0x00 && block.Length > 1 && (block[1] & 0x80) == 0x80)
            {
                block = BitAssistant.SubArray(block, 1);
            }
            return block;
        }

        /// <summary>
        /// Prepends a zero byte when the top bit is set, so the value encodes as a positive integer:
        /// 128 bytes starting with 80 become 129 with a zero first. Other values are returned
        /// unchanged.
        /// </summary>
        static byte[] Lengthen(byte[] block)
        {
            if (block.Length == 0 || (block[0] & 0x80) == 0x80)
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
            // The padded backing fields are written directly, so each integer with its top bit set
            // carries the leading zero added on set.
            return new ASN1Sequence(new ASN1Any[] { ASN1Integer.FromLongValue(Version), new ASN1Integer(_Modulus),
                new ASN1Integer(_PublicExponent), new ASN1Integer(_PrivateExponent), new ASN1Integer(_Prime1), new ASN1Integer(_Prime2), new ASN1Integer(_Exponent1),
                new ASN1Integer(_Exponent2), new ASN1Integer(_Coefficient) });
        }

        public static X509RsaPrivateKey FromAsn1(ASN1Any any)
        {
            var asn1 = any as ASN1Sequence;
            if (asn1 == null)
            {
                return null;
            }
            // Any count other than nine is rejected with null.
            if (asn1.Values.Length != 9)
            {
                return null;
            }
            return new X509RsaPrivateKey()
            {
                Version = (int)((ASN1Integer)asn1.Values[0]).LongValue, Modulus = ((ASN1Integer)asn1.Values[1]).Value,
                PublicExponent = ((ASN1Integer)asn1.Values[2]).Value, PrivateExponent = ((ASN1Integer)asn1.Values[3]).Value,
                Prime1 = ((ASN1Integer)asn1.Values[4]).Value, Prime2 = ((ASN1Integer)asn1.Values[5]).Value, Exponent1 = ((ASN1Integer)asn1.Values[6]).Value,
                Exponent2 = ((ASN1Integer)asn1.Values[7]).Value, Coefficient = ((ASN1Integer)asn1.Values[8]).Value
            };
        }
    }
}
