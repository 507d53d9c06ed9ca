/*
 * Converts IceLink certificate, key and cipher-suite values into the Bouncy Castle forms returned
 * by Server's credential and cipher-suite callbacks. The key helpers return null for a key of the
 * other type, which is how Server reports that it has no credentials of that kind.
 */
using System;
using System.Collections;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Tls;
using VALMEBEX.IceLink;
using Org.BouncyCastle.Crypto;
using System.IO;
using Org.BouncyCastle.Math;

namespace VALMEBEX.IceLink.Dtls.BouncyCastle
{
    using CipherSuite = Org.BouncyCastle.Crypto.Tls.CipherSuite;

    internal class Utility
    {
        /// <summary>
        /// Returns the first entry, in list order, whose signature algorithm matches; null for a
        /// null list or no match. Every entry must be a SignatureAndHashAlgorithm, or the cast
        /// throws.
        /// </summary>
        internal static SignatureAndHashAlgorithm GetSignatureAndHashAlgorithm(IList supportedSignatureAndHashAlgorithms, byte signatureAlgorithm)
        {
            if (supportedSignatureAndHashAlgorithms != null)
            {
                foreach (SignatureAndHashAlgorithm supportedSignatureAndHashAlgorithm in supportedSignatureAndHashAlgorithms)
                {
                    if (supportedSignatureAndHashAlgorithm.Signature == signatureAlgorithm)
                    {
                        return supportedSignatureAndHashAlgorithm;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a one-certificate TLS Certificate message for Bouncy Castle to parse: a 24-bit
        /// list length, then the single certificate's 24-bit length and its bytes. For an 800-byte
        /// certificate, the stream starts with 803 and then 800.
        /// </summary>
        internal static global::Org.BouncyCastle.Crypto.Tls.Certificate GetCertificate(Certificate certificate)
        {
            var buffer = certificate.GetBytes();

            using (var stream = new MemoryStream())
            {
                var length = buffer.Length;
                TlsUtilities.WriteUint24(length + 3, stream);
                TlsUtilities.WriteUint24(length, stream);
                stream.Write(buffer, 0, buffer.Length);
                // Parse reads from the current position, so the stream is rewound after writing.
                stream.Seek(0, SeekOrigin.Begin);
                return global::Org.BouncyCastle.Crypto.Tls.Certificate.Parse(stream);
            }
        }

        /// <summary>
        /// Builds a CRT private key from the RSA key's parts. BigInteger(1, bytes) reads each part
        /// as an unsigned big-endian magnitude, so a leading byte of 0x80 or above stays positive.
        /// </summary>
        internal static AsymmetricKeyParameter GetRsaPrivateKey(Certificate certificate)
        {
            var asymmetricKey = certificate.Key;
            if (asymmetricKey.Type == VALMEBEX.IceLink.AsymmetricKeyType.Rsa)
            {
                var rsaKey = (VALMEBEX.IceLink.RSAKey)asymmetricKey;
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
            return null;
        }

        /// <summary>
        /// The conversion is left to EcdsaCrypto; a key that is not ECDSA gives null.
        /// </summary>
        internal static AsymmetricKeyParameter GetEcdsaPrivateKey(Certificate certificate)
        {
            AsymmetricKey asymmetricKey = certificate.Key;
            if (asymmetricKey.Type == VALMEBEX.IceLink.AsymmetricKeyType.Ecdsa)
            {
                return VALMEBEX.IceLink.BouncyCastle.EcdsaCrypto.GetPrivateKeyParameters((VALMEBEX.IceLink.EcdsaKey)asymmetricKey);
            }
            return null;
        }

        /// <summary>
        /// Maps each of the nine DtlsCipherSuite values handled here to its Bouncy Castle code; any
        /// other value returns -1, which GetCipherSuites passes on as it is.
        /// </summary>
        internal static int ConvertCipherSuite(DtlsCipherSuite cipherSuite)
        {
            if (cipherSuite == DtlsCipherSuite.RsaAes128Sha) return CipherSuite.TLS_RSA_WITH_AES_128_CBC_SHA;
            else if (cipherSuite == DtlsCipherSuite.EcdheRsaAes128Sha) return CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA;
            else if (cipherSuite == DtlsCipherSuite.EcdheEcdsaAes128Sha) return CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA;
            else if (cipherSuite == DtlsCipherSuite.RsaAes128GcmSha256) return CipherSuite.TLS_RSA_WITH_AES_128_GCM_SHA256;
            else if (cipherSuite == DtlsCipherSuite.EcdheRsaAes128GcmSha256) return CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256;
            else if (cipherSuite == DtlsCipherSuite.EcdheEcdsaAes128GcmSha256) return CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256;
            else if (cipherSuite == DtlsCipherSuite.RsaAes128CbcSha256) return CipherSuite.TLS_RSA_WITH_AES_128_CBC_SHA256;
            else if (cipherSuite == DtlsCipherSuite.EcdheRsaAes128CbcSha256) return CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256;
            else if (cipherSuite == DtlsCipherSuite.EcdheEcdsaAes128CbcSha256) return CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256;
            else return -1;
        }
    }
}
