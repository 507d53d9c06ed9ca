/*
 * Authenticates the remote DTLS peer for BouncyCastle and supplies the local RSA credentials. When
 * the server certificate arrives, its leaf certificate is hashed and matched against the
 * fingerprint from the remote SDP, and its DER bytes go to a callback. When the server asks for a
 * client certificate, the local RSA key becomes signer credentials. The static helpers
 * VerifyRemoteCertificate and GetRsaPrivateKey are also used by the DTLS server, so both sides
 * check certificates and build RSA credentials the same way.
 */
using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Math;

namespace VALMEBEX.IceLink
{
    internal class DTLSClientAuthentication : TlsAuthentication
    {
        /// <summary>
        /// The TLS context of this session, passed to each DefaultTlsSignerCredentials so the
        /// signature is made for this session.
        /// </summary>
        private TlsContext mContext;

        public string RemoteFingerprintAlgorithm
        {
            get;
            private set;
        }

        public string RemoteFingerprint
        {
            get;
            private set;
        }

        public Certificate Certificate
        {
            get;
            private set;
        }

        public SingleAction<byte[]> OnRemoteCertificate
        {
            get;
            private set;
        }

        public DTLSClientAuthentication(TlsContext context, Certificate certificate, string remoteFingerprintAlgorithm, string remoteFingerprint, SingleAction<byte[]> onRemoteCertificate)
        {
            mContext = context;
            Certificate = certificate;
            RemoteFingerprintAlgorithm = remoteFingerprintAlgorithm;
            RemoteFingerprint = remoteFingerprint;
            OnRemoteCertificate = onRemoteCertificate;
        }

        public virtual void NotifyServerCertificate(Org.BouncyCastle.Crypto.Tls.Certificate serverCertificate)
        {
            // A missing certificate ends the handshake with a fatal bad_certificate alert.
            if (serverCertificate == null)
            {
                throw new TlsFatalAlert(AlertDescription.bad_certificate);
            }

            VerifyRemoteCertificate(serverCertificate, RemoteFingerprintAlgorithm, RemoteFingerprint, OnRemoteCertificate);
        }

        /// <summary>
        /// Checks the leaf certificate against the fingerprint from the remote SDP and reports its
        /// DER bytes. The DTLS server checks the client certificate the same way.
        /// </summary>
        internal static void VerifyRemoteCertificate(Org.BouncyCastle.Crypto.Tls.Certificate remoteCertificate, string remoteFingerprintAlgorithm, string remoteFingerprint, SingleAction<byte[]> onRemoteCertificate)
        {
            if (remoteCertificate == null || remoteFingerprintAlgorithm == null || remoteFingerprint == null)
            {
                throw new TlsFatalAlert(AlertDescription.bad_certificate);
            }

            // The fingerprint in the SDP covers only the certificate the peer sends first, so the
            // rest of the chain is not checked.
            X509CertificateStructure[] chain = remoteCertificate.GetCertificateList();

            if (chain == null || chain.Length == 0)
            {
                throw new TlsFatalAlert(AlertDescription.bad_certificate);
            }

            // Only check the leaf certificate
            X509CertificateStructure leafCert = chain[0];
            string actualFingerprint = null;

            // The algorithm name is lowercased, so "SHA-256" and "sha-256" both match. A name
            // outside the lists, for example "sha-384", ends the handshake with access_denied.
            switch (remoteFingerprintAlgorithm.ToLower())
            {
                case "sha2":
                case "sha256":
                case "sha-256":
                    actualFingerprint = BitAssistant.GetHexString(Crypto.GetSha256Hash(leafCert.GetEncoded()));
                    break;
                case "sha":
                case "sha1":
                case "sha-1":
                    actualFingerprint = BitAssistant.GetHexString(Crypto.GetSha1Hash(leafCert.GetEncoded()));
                    break;
                default:
                    throw new TlsFatalAlert(AlertDescription.access_denied);
            }

            // SDP fingerprints are usually colon-separated hex, so "AB:CD:…" becomes "abcd…". Both
            // sides are lowercased, so a match does not depend on the case of the hex digits.
            if (actualFingerprint.ToLower() != remoteFingerprint.Replace(":", "").ToLower())
            {
                throw new TlsFatalAlert(AlertDescription.access_denied);
            }
        
            // An encoding failure here is only logged. The fingerprint has already matched, so the
            // handshake goes on without calling the callback.
            byte[] remoteCertificateBytes = null;
            try
            {
                remoteCertificateBytes = leafCert.GetEncoded();
            }
            catch (Exception ex)
            {
                Log.Error("Could not process remote DTLS certificate.", ex);
            }

            if (remoteCertificateBytes != null)
            {
                if (onRemoteCertificate != null)
                {
                    onRemoteCertificate(remoteCertificateBytes);
                }
            }
        }

        /// <summary>
        /// The certificate carries an RSA key. With a signature-algorithm list (TLS 1.2), the key is
        /// used only if the list allows RSA. Null means no client certificate is sent.
        /// </summary>
        public virtual TlsCredentials GetClientCredentials(CertificateRequest certificateRequest)
        {
            Log.Debug("Generating DTLS 'client certificate' message.");

            // With no certificate types in the request, null is returned and no client certificate
            // is sent.
            if (certificateRequest.CertificateTypes == null)
            {
                return null;
            }

            AsymmetricKeyParameter rsaPrivateKey = GetRsaPrivateKey(Certificate);

            if (rsaPrivateKey != null)
            {
                // Without a signature-algorithm list, the credentials are built without an
                // explicit signature and hash algorithm.
                if (certificateRequest.SupportedSignatureAlgorithms == null)
                {
                    return new DefaultTlsSignerCredentials(mContext, Dtls.BouncyCastle.Utility.GetCertificate(Certificate), rsaPrivateKey);
                }
                else
                {
                    SignatureAndHashAlgorithm signatureAndHashAlgorithm = Dtls.BouncyCastle.Utility.GetSignatureAndHashAlgorithm(certificateRequest.SupportedSignatureAlgorithms, SignatureAlgorithm.rsa);
                    // If the list offers no RSA algorithm, this is null and the method falls
                    // through to return null.
                    if (signatureAndHashAlgorithm != null)
                    {
                        return new DefaultTlsSignerCredentials(mContext, Dtls.BouncyCastle.Utility.GetCertificate(Certificate), rsaPrivateKey, signatureAndHashAlgorithm);
                    }
                }
            }

            return null;
        }

        internal static AsymmetricKeyParameter GetRsaPrivateKey(Certificate certificate)
        {
            // A key with no private part gives null, so neither the client nor the server can sign
            // with this certificate.
            RSAKey rsaKey = certificate.Key;
            if (rsaKey == null || !rsaKey.HasPrivate())
            {
                return null;
            }
            // BigInteger(1, bytes) reads each array as a positive big-endian magnitude. A leading
            // zero byte, as CreateRsaKey stores, changes nothing, and a set top bit is not read as
            // a sign.
            return new RsaPrivateCrtKeyParameters(
                new BigInteger(1, rsaKey.Modulus),
                new BigInteger(1, rsaKey.PublicExponent),
                new BigInteger(1, rsaKey.PrivateExponent),
                new BigInteger(1, rsaKey.Prime1),
                new BigInteger(1, rsaKey.Prime2),
                new BigInteger(1, rsaKey.Exponent1),
                new BigInteger(1, rsaKey.Exponent2),
                new BigInteger(1, rsaKey.Coefficient));
        }
    }
}
