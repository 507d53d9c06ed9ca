using System;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an X.509 certificate.
    /// </summary>
    public class Certificate
    {
        /// <summary>
        /// The encoded forms and fingerprints are caches derived from the fields below. Regenerate
        /// clears them, and GetBytes, ToAsn1, ToX509 and the fingerprint getters refill them on
        /// demand.
        /// </summary>
        byte[] _Bytes;
        ASN1Sequence _Asn1;
        X509Certificate _X509;
        byte[] _Sha1Fingerprint;
        byte[] _Sha256Fingerprint;
        string _IssuerName;
        string _SubjectName;
        DateTime _EffectiveDate;
        DateTime _ExpirationDate;
        byte[] _SerialNumber;
        X509AlgorithmIdentifier _SignatureAlgorithm;
        RSAKey _Key;
        bool _AutoRegenerate = true;

        private const string DefaultName = "IceLink";
        /// <summary>
        /// Negative, so the effective date lies before creation. This lets a peer whose clock runs
        /// up to 10 days (864000 seconds) behind still accept the certificate.
        /// </summary>
        private const int DefaultEffectiveSeconds = -864000; // 10 days
        private const int DefaultExpirationSeconds = 864000; // 10 days
        private const int SecondsInDay = 86400;

        /// <summary>
        /// Creates a certificate.
        /// </summary>
        public Certificate() 
        {
        }

        /// <summary>
        /// Gets the certificate issuer name.
        /// </summary>
        public string IssuerName
        {
            get { return _IssuerName; }
        }

        /// <summary>
        /// Gets the certificate subject name.
        /// </summary>
        public string SubjectName
        {
            get { return _SubjectName; }
        }

        /// <summary>
        /// Gets the certificate effective date.
        /// </summary>
        public DateTime EffectiveDate
        {
            get { return _EffectiveDate; }
        }

        /// <summary>
        /// Gets the certificate expiration date.
        /// </summary>
        public DateTime ExpirationDate
        {
            get { return _ExpirationDate; }
        }

        /// <summary>
        /// Gets the certificate serial number.
        /// </summary>
        internal byte[] SerialNumber
        {
            get { return _SerialNumber; }
        }

        /// <summary>
        /// Gets the certificate signature algorithm.
        /// </summary>
        internal X509AlgorithmIdentifier SignatureAlgorithm
        {
            get { return _SignatureAlgorithm; }
        }

        /// <summary>
        /// Gets or sets the certificate RSA key.
        /// </summary>
        public RSAKey Key
        {
            get { return _Key; }
            set { _Key = value; }
        }

        /// <summary>
        /// Gets the certificate's SHA-1 fingerprint.
        /// </summary>
        /// <returns></returns>
        public byte[] GetSha1Fingerprint()
        {
            // The cached value is reused until Regenerate clears it. It is the hash of GetBytes,
            // which throws when there is neither parsed DER nor a private key to sign with.
            if (_Sha1Fingerprint == null)
            {
                _Sha1Fingerprint = Crypto.GetSha1Hash(GetBytes());
            }
            return _Sha1Fingerprint;
        }

        /// <summary>
        /// Gets the certificate's SHA-256 fingerprint.
        /// </summary>
        /// <returns></returns>
        public byte[] GetSha256Fingerprint()
        {
            if (_Sha256Fingerprint == null)
            {
                _Sha256Fingerprint = Crypto.GetSha256Hash(GetBytes());
            }
            return _Sha256Fingerprint;
        }

        /// <summary>
        /// If <c>true</c>, this certificate has expired.
        /// </summary>
        public bool IsExpired
        {
            get
            {
                long now = DateTime.UtcNow.Ticks;
                long exp = ExpirationDate.Ticks;
                return now > exp;
            }
        }

        /// <summary>
        /// If <c>true</c>, this certificate is expiring.
        /// </summary>
        public bool IsExpiring
        {
            get
            {
                long now = DateTime.UtcNow.Ticks;
                long exp = ExpirationDate.Ticks;
                // True inside the last day: 86400 seconds × 10,000,000 ticks per second =
                // 864,000,000,000 ticks. It is also true once the certificate has expired, because
                // the difference is then negative.
                return (exp - now) < SecondsInDay * TimeSpan.TicksPerSecond;
            }
        }

        /// <summary>
        /// Clones this certificate.
        /// </summary>
        /// <returns></returns>
        public Certificate Clone()
        {
            // Shallow copy. The key, serial and byte arrays are shared with this instance, not
            // duplicated.
            return new Certificate
            {
                _IssuerName = IssuerName,
                _SubjectName = SubjectName,
                _EffectiveDate = EffectiveDate,
                _ExpirationDate = ExpirationDate,
                _SerialNumber = SerialNumber,
                _SignatureAlgorithm = SignatureAlgorithm,
                _Key = Key,
                _Bytes = _Bytes,
                _Asn1 = _Asn1,
                _X509 = _X509,
                _Sha1Fingerprint = _Sha1Fingerprint,
                _Sha256Fingerprint = _Sha256Fingerprint
            };
        }

        /// <summary>
        /// If <c>true</c> a new certificate will be automatically generated if the current one has expired.
        /// Set this to <c>false</c> and call <see cref="Certificate.Regenerate()"/> manually if your regeneration
        /// procedure is expensive/asynchronous.
        /// </summary>
        public bool AutoRegenerate
        {
            get { return _AutoRegenerate; }
            set { _AutoRegenerate = value; }
        }

        /// <summary>
        /// Regenerates the certificate with a new serial, key and an expiration date
        /// ten days from now.
        /// </summary>
        public void Regenerate()
        {
            DateTime now = DateTime.UtcNow;
            DateTime exp = now.AddSeconds(DefaultExpirationSeconds);
            Regenerate(exp);
        }

        /// <summary>
        /// Regenerates the certificate with a new serial, key and expiration date.
        /// </summary>
        /// <param name="expirationDate">The expiration date.</param>
        public void Regenerate(DateTime expirationDate)
        {
            // The effective date, names and signature algorithm stay unchanged. Every cache is
            // cleared so the next encoding is rebuilt and re-signed with the new key.
            _ExpirationDate = expirationDate;
            _SerialNumber = BitAssistant.GetIntegerBytesNetwork(LockedRandomizer.Next());
            _Key = Crypto.CreateRsaKey();
            _Bytes = null;
            _Asn1 = null;
            _X509 = null;
            _Sha1Fingerprint = null;
            _Sha256Fingerprint = null;
        }

        /// <summary>
        /// Gets the certificate DER bytes.
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes()
        {
            // Stays null when ToAsn1 returns null, so the build is tried again on the next call.
            if (_Bytes == null)
            {
                var asn1 = ToAsn1();
                if (asn1 != null)
                {
                    _Bytes = asn1.GetBytes();
                }
            }

            return _Bytes;
        }

        /// <summary>
        /// Parses DER bytes into a certificate.
        /// </summary>
        /// <param name="bytes">The DER bytes.</param>
        /// <returns>The certificate.</returns>
        public static Certificate ParseBytes(byte[] bytes)
        {
            // Returns null for input that does not parse or for a certificate that fails the
            // checks in FromX509. The result keeps the DER it was parsed from.
            var asn1 = ASN1Any.ParseBytes(bytes);
            var certificate = asn1 == null ? null : FromAsn1(asn1);
            if (certificate != null)
            {
                certificate._Bytes = asn1.SourceData;
            }
            return certificate;
        }

        internal ASN1Sequence ToAsn1()
        {
            if (_Asn1 == null)
            {
                var certX509 = ToX509();
                if (certX509 != null)
                {
                    _Asn1 = certX509.ToAsn1();
                }
            }

            return _Asn1;
        }

        internal static Certificate FromAsn1(ASN1Any any)
        {
            var certX509 = X509Certificate.FromAsn1(any);
            if (certX509 == null)
            {
                return null;
            }

            return FromX509(certX509);
        }

        internal X509Certificate ToX509()
        {
            if (_X509 == null)
            {
                // Signing needs the private key. A certificate parsed from bytes holds only the
                // public key, so ToX509 cannot rebuild it.
                if (Key == null || !Key.HasPrivate())
                {
                    throw new Exception("Key is missing private information.");
                }

                var tbs = new X509TbsCertificate
                {
                    Version = X509TbsCertificate.Version3,
                    SerialNumber = SerialNumber,
                    SignatureAlgorithm = SignatureAlgorithm,
                    Issuer = new X501Name(new X501RelativeDistinguishedName(new X501Attribute(X501AttributeType.CommonName,
                        new X501DirectoryString(IssuerName).ToAsn1Printable().GetBytes()))),
                    Validity = new X509Validity
                    {
                        NotBefore = new X509Time(EffectiveDate, X509TimeType.Utc),
                        NotAfter = new X509Time(ExpirationDate, X509TimeType.Utc)
                    },
                    Subject = new X501Name(new X501RelativeDistinguishedName(new X501Attribute(X501AttributeType.CommonName,
                        new X501DirectoryString(SubjectName).ToAsn1Printable().GetBytes()))),
                    SubjectPublicKeyInfo = new X509SubjectPublicKeyInfo
                    {
                        Algorithm = X509AlgorithmIdentifier.RsaEncryption,
                        SubjectPublicKey = new X509RsaPublicKey(Key.Modulus, Key.PublicExponent).ToAsn1().GetBytes()
                    }
                };

                // The signature is always computed with SHA-1, whatever SignatureAlgorithm holds.
                // The generate paths set that field to SHA-1 with RSA.
                byte[] sig = Crypto.SignRsaSha1(Crypto.GetSha1Hash(tbs.ToAsn1().GetBytes()), Key);

                _X509 = new X509Certificate
                {
                    Certificate = tbs,
                    SignatureAlgorithm = SignatureAlgorithm,
                    Signature = sig
                };
            }

            return _X509;
        }

        internal static Certificate FromX509(X509Certificate x509Certificate)
        {
            if (x509Certificate == null)
            {
                return null;
            }

            byte[] signature = x509Certificate.Signature;
            var tbs = x509Certificate.Certificate;
            if (tbs == null)
            {
                return null;
            }

            // The outer signature algorithm and the one inside the signed body must match, or the
            // certificate is rejected.
            if (!X509AlgorithmIdentifier.AreEqual(x509Certificate.SignatureAlgorithm, tbs.SignatureAlgorithm))
            {
                return null;
            }

            bool signatureAlgorithmWasSha1 = X509AlgorithmIdentifier.AlgorithmsAreEqual(x509Certificate.SignatureAlgorithm, X509AlgorithmIdentifier.Sha1WithRsaEncryption);
            bool signatureAlgorithmWasSha256 = X509AlgorithmIdentifier.AlgorithmsAreEqual(x509Certificate.SignatureAlgorithm, X509AlgorithmIdentifier.Sha256WithRsaEncryption);

            // Unsupported algorithms throw instead of returning null, unlike the other failures in
            // this method.
            if (!signatureAlgorithmWasSha1 && !signatureAlgorithmWasSha256)
            {
                throw new Exception("Signature algorithm is not supported.");
            }

            RSAKey publicKey = null;

            // With no signature, the verification step is skipped and the returned certificate has
            // no key.
            if (signature != null)
            {
                var subPubKey = tbs.SubjectPublicKeyInfo;
                if (subPubKey == null || subPubKey.SubjectPublicKey == null)
                {
                    return null;
                }

                var subPubKeyRsaPub = X509RsaPublicKey.FromAsn1(ASN1Any.ParseBytes(subPubKey.SubjectPublicKey));
                if (subPubKeyRsaPub == null)
                {
                    return null;
                }

                publicKey = new RSAKey
                {
                    Modulus = subPubKeyRsaPub.Modulus,
                    PublicExponent = subPubKeyRsaPub.Exponent
                };

                // Without the source bytes, the hash is taken over the re-encoded body.
                if (tbs.SourceAsn == null)
                {
                    if (signatureAlgorithmWasSha1)
                    {
                        if (!Crypto.VerifyRsaSha1(Crypto.GetSha1Hash(tbs.ToAsn1().GetBytes()), signature, publicKey))
                        {
                            return null;
                        }
                    }
                    else if (signatureAlgorithmWasSha256)
                    {
                        if (!Crypto.VerifyRsaSha256(Crypto.GetSha256Hash(tbs.ToAsn1().GetBytes()), signature, publicKey))
                        {
                            return null;
                        }
                    }
                }
                else
                {
                    //
                    // hash normalized or asn version? these should always be the same... might not be in the future
                    // best to use asn
                    //

                    byte[] inputAsn = tbs.SourceAsn.SourceData;
                    // A mismatch is only logged. Verification below uses the received bytes,
                    // because the signature was made over those.
                    byte[] outputAsn = tbs.ToAsn1().GetBytes();
                    if (!BitAssistant.SequencesAreEqual(inputAsn, outputAsn))
                    {
                        Log.WarnFormat("Certificate ASN.1 input does not match certificate ASN.1 output.\nINPUT: {0}\nOUTPUT: {1}", BitAssistant.GetHexString(inputAsn), BitAssistant.GetHexString(outputAsn));
                    }

                    if (signatureAlgorithmWasSha1)
                    {
                        if (!Crypto.VerifyRsaSha1(Crypto.GetSha1Hash(inputAsn), signature, publicKey))
                        {
                            return null;
                        }
                    }
                    else if (signatureAlgorithmWasSha256)
                    {
                        if (!Crypto.VerifyRsaSha256(Crypto.GetSha256Hash(inputAsn), signature, publicKey))
                        {
                            return null;
                        }
                    }
                }
            }

            if (tbs.Validity == null)
            {
                return null;
            }

            // Holds only the public key, so ToX509 cannot re-sign it. ParseBytes keeps the parsed
            // DER, which GetBytes and the fingerprints answer with.
            return new Certificate
            {
                _SignatureAlgorithm = x509Certificate.SignatureAlgorithm,
                _SerialNumber = tbs.SerialNumber,
                _EffectiveDate = tbs.Validity.NotBefore.Time,
                _ExpirationDate = tbs.Validity.NotAfter.Time,
                _IssuerName = GetCommonName(tbs.Issuer),
                _SubjectName = GetCommonName(tbs.Subject),
                _Key = publicKey,
                _X509 = x509Certificate
            };
        }

        private static string GetCommonName(X501Name name)
        {
            if (name == null)
            {
                return null;
            }
            var cn = name.GetAttribute(X501AttributeType.CommonName);
            if (cn == null)
            {
                return null;
            }
            return cn.AttributeValueAsString();
        }

        /// <summary>
        /// Generates a certificate with the same issuer name and subject name as the provided certificate.
        /// </summary>
        /// <param name="oldCertificate">The old certificate.</param>
        /// <returns>The new certificate.</returns>
        public static Certificate GenerateCertificateFromOldCertificate(Certificate oldCertificate)
        {
            // Only the names are carried over. The key, serial and dates are new.
            return GenerateCertificate(oldCertificate.IssuerName, oldCertificate.SubjectName);
        }

        /// <summary>
        /// Generates a certificate with the same issuer name and subject name as the provided certificate.
        /// </summary>
        /// <param name="oldCertificate">The old certificate.</param>
        /// <param name="expirationDate">The expiration date of the new certificate.</param>
        /// <returns>The new certificate.</returns>
        public static Certificate GenerateCertificateFromOldCertificate(Certificate oldCertificate, DateTime expirationDate)
        {
            return GenerateCertificate(oldCertificate.IssuerName, oldCertificate.SubjectName, expirationDate);
        }

        /// <summary>
        /// Generates a certificate with issuer and subject name both set to "IceLink".
        /// </summary>
        /// <returns>The new certificate.</returns>
        public static Certificate GenerateCertificate()
        {
            return GenerateCertificate(DefaultName);
        }

        /// <summary>
        /// Generates a certificate with issuer and subject name both set to the supplied value.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>The new certificate.</returns>
        public static Certificate GenerateCertificate(string name)
        {
            return GenerateCertificate(name, name);
        }

        /// <summary>
        /// Generates a certificate with the supplied issuer and subject name.
        /// </summary>
        /// <param name="issuerName">The issuer name.</param>
        /// <param name="subjectName">The subject name.</param>
        /// <returns>The new certificate.</returns>
        public static Certificate GenerateCertificate(string issuerName, string subjectName)
        {
            DateTime now = DateTime.UtcNow;
            DateTime exp = now.AddSeconds(DefaultExpirationSeconds);

            return GenerateCertificate(issuerName, subjectName, exp);
        }

        /// <summary>
        /// Generates a certificate with the supplied issuer name, subject name and expiration date.
        /// </summary>
        /// <param name="issuerName">The issuer name.</param>
        /// <param name="subjectName">The subject name.</param>
        /// <param name="expirationDate">The expiration date.</param>
        /// <returns></returns>
        public static Certificate GenerateCertificate(string issuerName, string subjectName, DateTime expirationDate)
        {
            return GenerateCertificate(issuerName, subjectName, expirationDate, Crypto.CreateRsaKey());
        }

        /// <summary>
        /// Generates a certificate with the supplied issuer name, subject name, expiration date and key.
        /// </summary>
        /// <param name="issuerName">The issuer name.</param>
        /// <param name="subjectName">The subject name.</param>
        /// <param name="expirationDate">The expiration date.</param>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public static Certificate GenerateCertificate(string issuerName, string subjectName, DateTime expirationDate, RSAKey key)
        {
            DateTime now = DateTime.UtcNow;
            DateTime eff = now.AddSeconds(DefaultEffectiveSeconds);

            // Both halves of the key are required, because ToX509 later signs with this key.
            if (key == null)
            {
                throw new Exception("Key cannot be null.");
            }
            if (!key.HasPublic())
            {
                throw new Exception("Key is missing public details.");
            }
            if (!key.HasPrivate())
            {
                throw new Exception("Key is missing private details.");
            }

            // Null names fall back to "IceLink". The serial is a random integer in network byte
            // order.
            return new Certificate
            {
                _IssuerName = issuerName ?? DefaultName,
                _SubjectName = subjectName ?? DefaultName,
                _EffectiveDate = eff,
                _ExpirationDate = expirationDate,
                _SerialNumber = BitAssistant.GetIntegerBytesNetwork(LockedRandomizer.Next()),
                _SignatureAlgorithm = X509AlgorithmIdentifier.Sha1WithRsaEncryption,
                _Key = key
            };
        }
    }
}
