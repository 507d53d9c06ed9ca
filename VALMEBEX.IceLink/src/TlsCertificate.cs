using System;
using System.Security.Cryptography.X509Certificates;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Encapsulates a TLS certificate.
    /// </summary>
    public class TlsCertificate : Certificate<TlsCertificate, TlsFingerprint>
    {
        /// <summary>
        /// Gets or sets the default key type.
        /// </summary>
        public static AsymmetricKeyType DefaultKeyType
        {
            get
            {
                return _DefaultKeyType;
            }
            set
            {
                _DefaultKeyType = value;
            }
        }
        /// <summary>
        /// Every parameterless GenerateCertificate overload and every overload taking only names
        /// reads this at call time, so changing it affects only certificates generated afterwards.
        /// </summary>
        private static AsymmetricKeyType _DefaultKeyType = AsymmetricKeyType.Rsa;

        #region Methods

        protected override TlsFingerprint CreateFingerprint(string algorithm, string value)
        {
            // The check skips building the message string when debug logging is off.
            if (Log.IsDebugEnabled)
            {
                // The value is formatted through object.ToString, so a null value throws here
                // rather than being logged as empty.
                Log.Debug(string.Format("Calculated TLS certificate fingerprint {0} for algorithm {1}.", ((object)value).ToString(), algorithm));
            }
            // The same ToString call is applied, so a null value throws here as well and no
            // fingerprint is produced.
            return new TlsFingerprint(algorithm, ((object)value).ToString());
        }

        /// <summary>
        /// The shared base class calls this whenever it needs a fresh instance of the concrete
        /// type.
        /// </summary>
        protected override TlsCertificate CreateCertificate()
        {
            return new TlsCertificate();
        }

        /// <summary>
        /// Parse certificate from bytes.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <returns>The certificate.</returns>
        public static TlsCertificate ParseBytes(byte[] bytes)
        {
            // A new empty instance is passed so that the base parser fills in and returns a
            // TlsCertificate and not the base type.
            return ParseBytes<TlsCertificate, TlsFingerprint>(bytes, new TlsCertificate());
        }

        /// <summary>
        /// Generate a certificate with the same subject name, a new key pair, a new serial number,
        /// and an expiration date beyond the old certificate.
        /// </summary>
        /// <param name="oldCertificate">The old certificate.</param>
        /// <returns>The certificate.</returns>
        /// <exception cref="ArgumentNullException">Thrown if old certificate is null.</exception>
        /// <exception cref="ArgumentException">Thrown if the old certificate is no longer valid.</exception>
        public static TlsCertificate GenerateCertificateFromOldCertificate(TlsCertificate oldCertificate)
        {
            // The base method handles the null and validity checks listed above and chooses the
            // expiration date itself.
            return GenerateCertificateFromOldCertificate<TlsCertificate, TlsFingerprint>(oldCertificate, new TlsCertificate());
        }

        /// <summary>
        /// Generate a certificate with the same subject name, a new key pair, a new serial number,
        /// and an expiration date beyond the old certificate.
        /// </summary>
        /// <param name="oldCertificate">The old certificate.</param>
        /// <param name="expirationDate">The expiration date.</param>
        /// <returns>The certificate.</returns>
        /// <exception cref="ArgumentNullException">Thrown if old certificate is null.</exception>
        /// <exception cref="ArgumentException">Thrown if the old certificate is no longer valid.</exception>
        public static TlsCertificate GenerateCertificateFromOldCertificate(TlsCertificate oldCertificate, DateTime expirationDate)
        {
            // The caller's expiration date is passed through unchanged, together with the old
            // certificate and a new empty instance to fill.
            return GenerateCertificateFromOldCertificate<TlsCertificate, TlsFingerprint>(oldCertificate, expirationDate, new TlsCertificate());
        }

        /// <summary>
        /// Generate a certificate using the default key type.
        /// </summary>
        /// <returns>The certificate.</returns>
        public static TlsCertificate GenerateCertificate()
        {
            // DefaultKeyType is read on each call, so a change to it applies to the next
            // certificate generated.
            return GenerateCertificate(DefaultKeyType);
        }

        /// <summary>
        /// Generate a certificate.
        /// </summary>
        /// <param name="keyType">The key type.</param>
        /// <returns>The certificate.</returns>
        public static TlsCertificate GenerateCertificate(AsymmetricKeyType keyType)
        {
            // A new key pair is created on every call and is never shared between certificates.
            return GenerateCertificate(AsymmetricKey.CreateKey(keyType));
        }

        /// <summary>
        /// Generate a certificate.
        /// </summary>
        /// <param name="key">The key pair.</param>
        /// <returns>The certificate.</returns>
        public static TlsCertificate GenerateCertificate(AsymmetricKey key)
        {
            // No names are passed, so the base method decides the issuer and subject names.
            return GenerateCertificate<TlsCertificate, TlsFingerprint>(key, new TlsCertificate());
        }

        /// <summary>
        /// Generate a certificate using the default key type.
        /// </summary>
        /// <param name="name">The name to use.</param>
        /// <returns>The certificate.</returns>
        public static TlsCertificate GenerateCertificate(string name)
        {
            return GenerateCertificate(name, DefaultKeyType);
        }

        /// <summary>
        /// Generate a certificate.
        /// </summary>
        /// <param name="name">The name to use.</param>
        /// <param name="keyType">The key type.</param>
        /// <returns>The certificate.</returns>
        public static TlsCertificate GenerateCertificate(string name, AsymmetricKeyType keyType)
        {
            // Only the name and the new key pair are passed on, so issuer, subject and expiration
            // come from the base method.
            return GenerateCertificate(name, AsymmetricKey.CreateKey(keyType));
        }

        /// <summary>
        /// Generate a certificate.
        /// </summary>
        /// <param name="name">The name to use.</param>
        /// <param name="key">The key pair.</param>
        /// <returns>The certificate.</returns>
        public static TlsCertificate GenerateCertificate(string name, AsymmetricKey key)
        {
            // A single name is passed, so the base method decides how it is used for issuer and
            // subject.
            return GenerateCertificate<TlsCertificate, TlsFingerprint>(name, key, new TlsCertificate());
        }

        /// <summary>
        /// Generate a certificate using the default key type.
        /// </summary>
        /// <param name="issuerName">The issuer name.</param>
        /// <param name="subjectName">The subject name.</param>
        /// <returns>The certificate.</returns>
        public static TlsCertificate GenerateCertificate(string issuerName, string subjectName)
        {
            return GenerateCertificate(issuerName, subjectName, DefaultKeyType);
        }

        /// <summary>
        /// Generate a certificate.
        /// </summary>
        /// <param name="issuerName">The issuer name.</param>
        /// <param name="subjectName">The subject name.</param>
        /// <param name="keyType">The key type.</param>
        /// <returns>The certificate.</returns>
        public static TlsCertificate GenerateCertificate(string issuerName, string subjectName, AsymmetricKeyType keyType)
        {
            return GenerateCertificate(issuerName, subjectName, AsymmetricKey.CreateKey(keyType));
        }

        /// <summary>
        /// Generate a certificate.
        /// </summary>
        /// <param name="issuerName">The issuer name.</param>
        /// <param name="subjectName">The subject name.</param>
        /// <param name="key">The key pair.</param>
        /// <returns>The certificate.</returns>
        public static TlsCertificate GenerateCertificate(string issuerName, string subjectName, AsymmetricKey key)
        {
            // No expiration date is given, so the base method chooses the validity period.
            return GenerateCertificate<TlsCertificate, TlsFingerprint>(issuerName, subjectName, key, new TlsCertificate());
        }

        /// <summary>
        /// Generate a certificate using the default key type.
        /// </summary>
        /// <param name="issuerName">The issuer name.</param>
        /// <param name="subjectName">The subject name.</param>
        /// <param name="expirationDate">The expiration date.</param>
        /// <returns>The certificate.</returns>
        public static TlsCertificate GenerateCertificate(string issuerName, string subjectName, DateTime expirationDate)
        {
            return GenerateCertificate(issuerName, subjectName, expirationDate, DefaultKeyType);
        }

        /// <summary>
        /// Generate a certificate.
        /// </summary>
        /// <param name="issuerName">The issuer name.</param>
        /// <param name="subjectName">The subject name.</param>
        /// <param name="expirationDate">The expiration date.</param>
        /// <param name="keyType">The key type.</param>
        /// <returns>The certificate.</returns>
        public static TlsCertificate GenerateCertificate(string issuerName, string subjectName, DateTime expirationDate, AsymmetricKeyType keyType)
        {
            return GenerateCertificate(issuerName, subjectName, expirationDate, AsymmetricKey.CreateKey(keyType));
        }

        /// <summary>
        /// Generate a certificate.
        /// </summary>
        /// <param name="issuerName">The issuer name.</param>
        /// <param name="subjectName">The subject name.</param>
        /// <param name="expirationDate">The expiration date.</param>
        /// <param name="key">The key pair.</param>
        /// <returns>The certificate.</returns>
        public static TlsCertificate GenerateCertificate(string issuerName, string subjectName, DateTime expirationDate, AsymmetricKey key)
        {
            // All generation paths end in one of these generic base calls, each given a new empty
            // TlsCertificate to fill.
            return GenerateCertificate<TlsCertificate, TlsFingerprint>(issuerName, subjectName, expirationDate, key, new TlsCertificate());
        }

        /// <summary>
        /// Creates a certificate from an X509Certificate2.
        /// </summary>
        /// <param name="x509Certificate2">The certificate.</param>
        /// <returns>The certificate.</returns>
        public static TlsCertificate FromX509Certificate2(X509Certificate2 x509Certificate2)
        {
            // A null argument throws here when RawData is read. The raw DER bytes are parsed again
            // here, so the result carries its own parsed state beside the X509Certificate2.
            return FromX509Certificate2<TlsCertificate, TlsFingerprint>(x509Certificate2, ParseBytes(x509Certificate2.RawData));
        }

        #endregion
    }
}
