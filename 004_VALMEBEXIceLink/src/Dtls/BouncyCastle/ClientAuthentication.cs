using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Tls;

namespace VALMEBEX.IceLink.Dtls.BouncyCastle
{
    /// <summary>
    /// The peer is authenticated only by a fingerprint match, not by chain validation, and the
    /// client certificate is given when requested.
    /// </summary>
    internal class ClientAuthentication : TlsAuthentication
    {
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

        public DtlsCertificate Certificate
        {
            get;
            private set;
        }

        public Action1<byte[]> OnRemoteCertificate
        {
            get;
            private set;
        }

        public ClientAuthentication(TlsContext context, DtlsCertificate certificate, string remoteFingerprintAlgorithm, string remoteFingerprint, Action1<byte[]> onRemoteCertificate)
        {
            mContext = context;
            Certificate = certificate;
            RemoteFingerprintAlgorithm = remoteFingerprintAlgorithm;
            RemoteFingerprint = remoteFingerprint;
            OnRemoteCertificate = onRemoteCertificate;
        }

        public virtual void NotifyServerCertificate(Org.BouncyCastle.Crypto.Tls.Certificate serverCertificate)
        {
            if (serverCertificate == null)
            {
                throw new TlsFatalAlert(AlertDescription.bad_certificate);
            }

            X509CertificateStructure[] chain = serverCertificate.GetCertificateList();

            if (chain == null || chain.Length == 0)
            {
                throw new TlsFatalAlert(AlertDescription.bad_certificate);
            }

            // Only check the leaf certificate
            X509CertificateStructure leafCert = chain[0];
            string actualFingerprint = null;

            // Only SHA-256 and SHA-1 spellings are accepted, case-insensitive; any other algorithm
            // name rejects the peer with access_denied.
            switch (RemoteFingerprintAlgorithm.ToLower())
            {
                case "sha2":
                case "sha256":
                case "sha-256":
                    actualFingerprint = HashContextBase.Compute(HashType.Sha256, DataBuffer.Wrap(leafCert.GetEncoded())).ToHexString();
                    break;
                case "sha":
                case "sha1":
                case "sha-1":
                    actualFingerprint = HashContextBase.Compute(HashType.Sha1, DataBuffer.Wrap(leafCert.GetEncoded())).ToHexString();
                    break;
                default:
                    throw new TlsFatalAlert(AlertDescription.access_denied);
            }

            // The expected value may use colon-separated hex such as "AB:CD:..."; colons are
            // removed and case is ignored before comparing.
            if (actualFingerprint.ToLower() != RemoteFingerprint.Replace(":", "").ToLower())
            {
                throw new TlsFatalAlert(AlertDescription.access_denied);
            }
        
            byte[] remoteCertificateBytes = null;
            try
            {
                remoteCertificateBytes = leafCert.GetEncoded();
            }
            catch (Exception ex)
            {
                Log.Error("Could not process remote DTLS certificate.", ex);
            }

            // The peer certificate is reported only after its fingerprint has matched.
            if (remoteCertificateBytes != null)
            {
                if (OnRemoteCertificate != null)
                {
                    OnRemoteCertificate(remoteCertificateBytes);
                }
            }
        }

        /// <summary>
        /// ECDSA is tried first, then RSA. With a signature-algorithm list (TLS 1.2), the key is
        /// used only if the list allows its type. Null means no client certificate is sent.
        /// </summary>
        public virtual TlsCredentials GetClientCredentials(CertificateRequest certificateRequest)
        {
            Log.Debug("Generating DTLS 'client certificate' message.");

            // With no certificate types in the request, no credentials are given.
            if (certificateRequest.CertificateTypes == null)
            {
                return null;
            }

            AsymmetricKeyParameter ecdsaPrivateKey = Utility.GetEcdsaPrivateKey(Certificate);

            if (ecdsaPrivateKey != null)
            {
                if (certificateRequest.SupportedSignatureAlgorithms == null)
                {
                    return new DefaultTlsSignerCredentials(mContext, Utility.GetCertificate(Certificate), ecdsaPrivateKey);
                }
                else
                {
                    SignatureAndHashAlgorithm signatureAndHashAlgorithm = Utility.GetSignatureAndHashAlgorithm(certificateRequest.SupportedSignatureAlgorithms, SignatureAlgorithm.ecdsa);
                    if (signatureAndHashAlgorithm != null)
                    {
                        return new DefaultTlsSignerCredentials(mContext, Utility.GetCertificate(Certificate), ecdsaPrivateKey, signatureAndHashAlgorithm);
                    }
                }
            }

            AsymmetricKeyParameter rsaPrivateKey = Utility.GetRsaPrivateKey(Certificate);

            if (rsaPrivateKey != null)
            {
                if (certificateRequest.SupportedSignatureAlgorithms == null)
                {
                    return new DefaultTlsSignerCredentials(mContext, Utility.GetCertificate(Certificate), rsaPrivateKey);
                }
                else
                {
                    SignatureAndHashAlgorithm signatureAndHashAlgorithm = Utility.GetSignatureAndHashAlgorithm(certificateRequest.SupportedSignatureAlgorithms, SignatureAlgorithm.rsa);
                    if (signatureAndHashAlgorithm != null)
                    {
                        return new DefaultTlsSignerCredentials(mContext, Utility.GetCertificate(Certificate), rsaPrivateKey, signatureAndHashAlgorithm);
                    }
                }
            }

            return null;
        }
    }
}
