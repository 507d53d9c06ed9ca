/*
 * Builds Bouncy Castle private-key parameters from an ECDSA key. The key's named curve picks a
 * NIST curve by name, the domain parameters are built from that curve, and the private key bytes
 * become the secret number. A curve other than P-256, P-384 or P-521 throws.
 */
using System;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;

namespace VALMEBEX.IceLink.BouncyCastle
{
    /// <summary>
    /// ECDSA keys as Bouncy Castle parameters.
    /// </summary>
    internal static class EcdsaCrypto
    {
        /// <summary>
        /// The private key parameters of an ECDSA key on its NIST curve.
        /// </summary>
        public static ECPrivateKeyParameters GetPrivateKeyParameters(EcdsaKey key)
        {
            string name;
            switch (key.NamedCurve)
            {
                case EcdsaNamedCurve.P256:
                    name = "P-256";
                    break;
                case EcdsaNamedCurve.P384:
                    name = "P-384";
                    break;
                case EcdsaNamedCurve.P521:
                    name = "P-521";
                    break;
                default:
                    throw new Exception("Unrecognized ECDSA named curve.");
            }
            X9ECParameters curve = NistNamedCurves.GetByName(name);
            ECDomainParameters domain = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H, curve.GetSeed());
            // The sign argument 1 reads the bytes as an unsigned big-endian number, so a set high
            // bit in the first byte does not make the key negative.
            return new ECPrivateKeyParameters(new BigInteger(1, key.PrivateKey), domain);
        }
    }
}
