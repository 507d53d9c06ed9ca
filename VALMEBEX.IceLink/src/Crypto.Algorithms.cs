using System.Security.Cryptography;

namespace VALMEBEX.IceLink
{
    internal static partial class Crypto
    {
        /// <summary>
        /// A new AES cipher (the block cipher of AES counter mode in SRTP).
        /// </summary>
        public static SymmetricAlgorithm Aes()
        {
            // Written in full: within VALMEBEX.IceLink, Aes names the VALMEBEX.IceLink.Aes namespace.
            return System.Security.Cryptography.Aes.Create();
        }

        /// <summary>
        /// A new MD5 hash algorithm.
        /// </summary>
        public static HashAlgorithm Md5HashAlgorithm()
        {
            return MD5.Create();
        }

        /// <summary>
        /// A new SHA-1 hash algorithm.
        /// </summary>
        public static HashAlgorithm Sha1HashAlgorithm()
        {
            return SHA1.Create();
        }

        /// <summary>
        /// A new SHA-256 hash algorithm.
        /// </summary>
        public static HashAlgorithm Sha256HashAlgorithm()
        {
            return SHA256.Create();
        }
    }
}
