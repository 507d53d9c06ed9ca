using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Hashes, HMAC, secure random bytes and RSA keys and signatures for the STUN, SCTP cookie,
    /// ICE foundation, ICE password and certificate code. (Within VALMEBEX.IceLink this class stands in front of
    /// the core VALMEBEX.Crypto, whose members this namespace does not use.)
    /// </summary>
    internal static partial class Crypto
    {
        /// <summary>
        /// Size in bits of the keys that <see cref="CreateRsaKey"/> makes.
        /// </summary>
        public const int RsaKeySize = 2048;

        private static readonly RandomNumberGenerator Random = new RNGCryptoServiceProvider();

        /// <summary>
        /// MD5 of the UTF-8 bytes of a string.
        /// </summary>
        public static byte[] GetMd5Hash(string value)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
            }
        }

        public static byte[] GetSha1Hash(byte[] data)
        {
            using (var sha1 = SHA1.Create())
            {
                return sha1.ComputeHash(data);
            }
        }

        public static byte[] GetSha256Hash(byte[] data)
        {
            using (var sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(data);
            }
        }

        public static byte[] GetHmacMd5(byte[] key, byte[] data)
        {
            using (var hmac = new HMACMD5(key))
            {
                return hmac.ComputeHash(data);
            }
        }

        public static byte[] GetHmacSha256(byte[] key, byte[] data)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(data);
            }
        }

        /// <summary>
        /// Cryptographically strong random bytes.
        /// </summary>
        public static byte[] SecureRandom(int length)
        {
            var bytes = new byte[length];
            lock (Random)
            {
                Random.GetBytes(bytes);
            }
            return bytes;
        }

        /// <summary>
        /// Creates a new RSA key pair. Its numbers are big-endian two's-complement (a leading zero
        /// byte where the top bit is set), the form that the ASN.1 integer encoder writes as is.
        /// </summary>
        public static RSAKey CreateRsaKey()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), new Org.BouncyCastle.Security.SecureRandom(), RsaKeySize, 25));
            var pair = generator.GenerateKeyPair();
            var key = (RsaPrivateCrtKeyParameters)pair.Private;
            return new RSAKey
            {
                Modulus = key.Modulus.ToByteArray(),
                PublicExponent = key.PublicExponent.ToByteArray(),
                PrivateExponent = key.Exponent.ToByteArray(),
                Prime1 = key.P.ToByteArray(),
                Prime2 = key.Q.ToByteArray(),
                Exponent1 = key.DP.ToByteArray(),
                Exponent2 = key.DQ.ToByteArray(),
                Coefficient = key.QInv.ToByteArray()
            };
        }

        /// <summary>
        /// PKCS #1 v1.5 signature over a SHA-1 hash.
        /// </summary>
        public static byte[] SignRsaSha1(byte[] hash, RSAKey key)
        {
            var signer = CreateSigner(X509ObjectIdentifiers.IdSha1);
            signer.Init(true, new RsaPrivateCrtKeyParameters(ToBigInteger(key.Modulus), ToBigInteger(key.PublicExponent), ToBigInteger(key.PrivateExponent),
                ToBigInteger(key.Prime1), ToBigInteger(key.Prime2), ToBigInteger(key.Exponent1), ToBigInteger(key.Exponent2), ToBigInteger(key.Coefficient)));
            signer.BlockUpdate(hash, 0, hash.Length);
            return signer.GenerateSignature();
        }

        /// <summary>
        /// Checks a PKCS #1 v1.5 signature over a SHA-1 hash with the public part of the key.
        /// </summary>
        public static bool VerifyRsaSha1(byte[] hash, byte[] signature, RSAKey key)
        {
            return Verify(X509ObjectIdentifiers.IdSha1, hash, signature, key);
        }

        /// <summary>
        /// Checks a PKCS #1 v1.5 signature over a SHA-256 hash with the public part of the key.
        /// </summary>
        public static bool VerifyRsaSha256(byte[] hash, byte[] signature, RSAKey key)
        {
            return Verify(NistObjectIdentifiers.IdSha256, hash, signature, key);
        }

        private static bool Verify(DerObjectIdentifier digestOid, byte[] hash, byte[] signature, RSAKey key)
        {
            if (hash == null || signature == null || key == null || !key.HasPublic())
            {
                return false;
            }
            var signer = CreateSigner(digestOid);
            signer.Init(false, new RsaKeyParameters(false, ToBigInteger(key.Modulus), ToBigInteger(key.PublicExponent)));
            signer.BlockUpdate(hash, 0, hash.Length);
            return signer.VerifySignature(signature);
        }

        // The hash is already computed, so the signer's digest only passes it through; the signer
        // still wraps it in the DigestInfo of the named algorithm.
        private static ISigner CreateSigner(DerObjectIdentifier digestOid)
        {
            return new RsaDigestSigner(new NullDigest(), digestOid);
        }

        private static BigInteger ToBigInteger(byte[] bytes)
        {
            return new BigInteger(1, bytes);
        }
    }
}
