/*
 * Provides object identifier arcs for RSA and elliptic curve public keys, with a new array
 * returned on each access.
 */
namespace VALMEBEX.IceLink.X509
{
    internal class PublicKeyAlgorithm
    {
        public static long[] RsaEncryption
        {
            get { return new long[] { 1, 2, 840, 113549, 1, 1, 1 }; }
        }

        public static long[] EcPublicKey
        {
            get { return new long[] { 1, 2, 840, 10045, 2, 1 }; }
        }
    }
}
