using Org.BouncyCastle.Utilities;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An RSA key. That is, a key following the RSA public key cryptography standard.
    /// </summary>
    public class RSAKey : AsymmetricKey
    {
        /// <summary>
        /// Creates a new instance of the VALMEBEX.IceLink.RSAKey class.
        /// </summary>
        public RSAKey()
        {
        }

        #region Properties

        /// <summary>
        /// Gets or sets the Modulus.
        /// </summary>
        public byte[] Modulus
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the PublicExponent.
        /// </summary>
        public byte[] PublicExponent
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the PrivateExponent.
        /// </summary>
        public byte[] PrivateExponent
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Prime1.
        /// </summary>
        public byte[] Prime1
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Prime2.
        /// </summary>
        public byte[] Prime2
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Exponent1.
        /// </summary>
        public byte[] Exponent1
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Exponent2.
        /// </summary>
        public byte[] Exponent2
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Coefficient.
        /// </summary>
        public byte[] Coefficient
        {
            get;
            set;
        }

        #endregion

        /// <summary>
        /// The key algorithm: RSA.
        /// </summary>
        public override AsymmetricKeyType Type
        {
            get { return AsymmetricKeyType.Rsa; }
        }

        /// <summary>
        /// Determines whether this RSAKey has a public section.
        /// </summary>
        /// <returns>True if there is a public section, false otherwise.</returns>
        public override bool HasPublic()
        {
            return (Modulus != null && PublicExponent != null);
        }

        /// <summary>
        /// Determines whether this RSAKey has a private section.
        /// </summary>
        /// <returns>True if there is a private section, false otherwise.</returns>
        public override bool HasPrivate()
        {
            // A private key also needs every CRT component, not only the private exponent.
            return (HasPublic() && PrivateExponent != null && Prime1 != null && Prime2 != null && Exponent1 != null && Exponent2 != null && Coefficient != null);
        }

        #region Bytes

        /// <summary>
        /// Cached on first use; later changes to the properties are not reflected in the bytes.
        /// </summary>
        private byte[] _Bytes;

        /// <summary>
        /// Gets the RSA key as a sequence of bytes.
        /// </summary>
        /// <returns>The key as bytes.</returns>
        public byte[] GetBytes()
        {
            if (_Bytes == null)
            {
                ASN1Sequence asn1 = ToAsn1();
                if (asn1 != null)
                {
                    _Bytes = asn1.GetBytes();
                }
            }
            return _Bytes;
        }

        /// <summary>
        /// Parses a sequence of bytes as an RSA key.
        /// </summary>
        /// <param name="bytes">The bytes to parse.</param>
        /// <returns>The RSA key.</returns>
        public static RSAKey ParseBytes(byte[] bytes)
        {
            ASN1Any asn1 = ASN1Any.ParseBytes(bytes);
            // Returns null rather than throwing when the bytes are not ASN.1.
            if (asn1 == null) return null;
            return RSAKey.FromAsn1(asn1);
        }

        #endregion

        #region Asn1

        private ASN1Sequence _Asn1;

        internal ASN1Sequence ToAsn1()
        {
            if (_Asn1 == null)
            {
                X509RsaPrivateKey x509RsaPrivateKey = ToX509();
                if (x509RsaPrivateKey != null)
                {
                    _Asn1 = x509RsaPrivateKey.ToAsn1();
                }
            }
            return _Asn1;
        }

        internal static RSAKey FromAsn1(ASN1Any any)
        {
            X509RsaPrivateKey x509RsaPrivateKey = X509RsaPrivateKey.FromAsn1(any);
            if (x509RsaPrivateKey == null) return null;
            return RSAKey.FromX509(x509RsaPrivateKey);
        }

        #endregion
        
        #region X509

        private X509RsaPrivateKey _X509;

        /// <summary>
        /// Built once from the properties at first call and then reused, so later changes to the
        /// properties do not reach it.
        /// </summary>
        internal X509RsaPrivateKey ToX509()
        {
            if (_X509 == null)
            {
                _X509 = new X509RsaPrivateKey()
                {
                    Modulus = Modulus,
                    PublicExponent = PublicExponent,
                    PrivateExponent = PrivateExponent,
                    Prime1 = Prime1,
                    Prime2 = Prime2,
                    Exponent1 = Exponent1,
                    Exponent2 = Exponent2,
                    Coefficient = Coefficient
                };
            }
            return _X509;
        }

        internal static RSAKey FromX509(X509RsaPrivateKey x509RsaPrivateKey)
        {
            if (x509RsaPrivateKey == null) return null;
            return new RSAKey()
            {
                Modulus = x509RsaPrivateKey.Modulus,
                PublicExponent = x509RsaPrivateKey.PublicExponent,
                PrivateExponent = x509RsaPrivateKey.PrivateExponent,
                Prime1 = x509RsaPrivateKey.Prime1,
                Prime2 = x509RsaPrivateKey.Prime2,
                Exponent1 = x509RsaPrivateKey.Exponent1,
                Exponent2 = x509RsaPrivateKey.Exponent2,
                Coefficient = x509RsaPrivateKey.Coefficient
            };
        }

        #endregion
    }
}
