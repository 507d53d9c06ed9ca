using System.Collections.Generic;
using System.Linq;
using System.Text;
using Any = VALMEBEX.IceLink.ASN1Any;
using Null = VALMEBEX.IceLink.ASN1Null;
using ObjectIdentifier = VALMEBEX.IceLink.ASN1ObjectIdentifier;
using Sequence = VALMEBEX.IceLink.ASN1Sequence;

namespace VALMEBEX.IceLink.X509
{
    /// <summary>
    /// An algorithm identifier: an object identifier plus optional parameters kept as their encoded
    /// bytes.
    /// </summary>
    internal class AlgorithmIdentifier
    {
        /// <summary>
        /// Gets RSA.
        /// </summary>
        public static AlgorithmIdentifier GetRsa()
        {
            // RSA keys carry an explicit ASN.1 NULL as their parameters rather than omitting them.
            return new AlgorithmIdentifier(PublicKeyAlgorithm.RsaEncryption, new Null().GetBytes());
        }

        /// <summary>
        /// Gets the entitled algorithm identifier.
        /// </summary>
        /// <param name="parameters">The ECDsa parameters.</param>
        /// <returns>The entitled algorithm identifier.</returns>
        public static AlgorithmIdentifier GetEcdsa(ECParameters parameters)
        {
            // EC keys carry the curve parameters, either a named curve identifier or explicit
            // curve data, encoded into the parameters.
            return new AlgorithmIdentifier(PublicKeyAlgorithm.EcPublicKey, parameters.ToAsn1().GetBytes());
        }

        /// <summary>
        /// Gets md2WithRSAEncryption.
        /// </summary>
        public static AlgorithmIdentifier Md2WithRsaEncryption
        {
            get { return new AlgorithmIdentifier(SignatureAlgorithm.Md2WithRsaEncryption, new Null().GetBytes()); }
        }

        /// <summary>
        /// Gets md5WithRSAEncryption.
        /// </summary>
        public static AlgorithmIdentifier Md5WithRsaEncryption
        {
            get { return new AlgorithmIdentifier(SignatureAlgorithm.Md5WithRsaEncryption, new Null().GetBytes()); }
        }

        /// <summary>
        /// Gets sha1WithRSAEncryption.
        /// </summary>
        public static AlgorithmIdentifier Sha1WithRsaEncryption
        {
            get { return new AlgorithmIdentifier(SignatureAlgorithm.Sha1WithRsaEncryption, new Null().GetBytes()); }
        }

        /// <summary>
        /// Gets sha256WithRSAEncryption.
        /// </summary>
        public static AlgorithmIdentifier Sha256WithRsaEncryption
        {
            get { return new AlgorithmIdentifier(SignatureAlgorithm.Sha256WithRsaEncryption, new Null().GetBytes()); }
        }

        /// <summary>
        /// Gets sha384WithRSAEncryption.
        /// </summary>
        public static AlgorithmIdentifier Sha384WithRsaEncryption
        {
            get { return new AlgorithmIdentifier(SignatureAlgorithm.Sha384WithRsaEncryption, new Null().GetBytes()); }
        }

        /// <summary>
        /// Gets sha512WithRSAEncryption.
        /// </summary>
        public static AlgorithmIdentifier Sha512WithRsaEncryption
        {
            get { return new AlgorithmIdentifier(SignatureAlgorithm.Sha512WithRsaEncryption, new Null().GetBytes()); }
        }

        /// <summary>
        /// Gets dsaWithSha1.
        /// </summary>
        public static AlgorithmIdentifier DsaWithSha1
        {
            get { return new AlgorithmIdentifier(SignatureAlgorithm.DsaWithSha1); }
        }
        
        /// <summary>
        /// Gets dsaWithSha224.
        /// </summary>
        public static AlgorithmIdentifier DsaWithSha224
        {
            get { return new AlgorithmIdentifier(SignatureAlgorithm.DsaWithSha224); }
        }
        
        /// <summary>
        /// Gets dsaWithSha256.
        /// </summary>
        public static AlgorithmIdentifier DsaWithSha256
        {
            get { return new AlgorithmIdentifier(SignatureAlgorithm.DsaWithSha256); }
        }

        /// <summary>
        /// Gets ecdsaWithSha224.
        /// </summary>
        public static AlgorithmIdentifier EcdsaWithSha224
        {
            get { return new AlgorithmIdentifier(SignatureAlgorithm.EcdsaWithSha224); }
        }

        /// <summary>
        /// Gets ecdsaWithSha256.
        /// </summary>
        public static AlgorithmIdentifier EcdsaWithSha256
        {
            get { return new AlgorithmIdentifier(SignatureAlgorithm.EcdsaWithSha256); }
        }

        /// <summary>
        /// Gets ecdsaWithSha384.
        /// </summary>
        public static AlgorithmIdentifier EcdsaWithSha384
        {
            get { return new AlgorithmIdentifier(SignatureAlgorithm.EcdsaWithSha384); }
        }

        /// <summary>
        /// Gets ecdsaWithSha512.
        /// </summary>
        public static AlgorithmIdentifier EcdsaWithSha512
        {
            get { return new AlgorithmIdentifier(SignatureAlgorithm.EcdsaWithSha512); }
        }

        /// <summary>
        /// Gets or sets the algorithm.
        /// </summary>
        public long[] Algorithm { get; set; }
        
        /// <summary>
        /// Gets or sets the parameters.
        /// </summary>
        public byte[] Parameters { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AlgorithmIdentifier" /> class.
        /// </summary>
        public AlgorithmIdentifier()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AlgorithmIdentifier" /> class.
        /// </summary>
        /// <param name="algorithm">The algorithm.</param>
        public AlgorithmIdentifier(long[] algorithm)
            : this(algorithm, null)
        {
            
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="AlgorithmIdentifier" /> class.
        /// </summary>
        /// <param name="algorithm">The algorithm.</param>
        /// <param name="parameters">The parameters.</param>
        public AlgorithmIdentifier(long[] algorithm, byte[] parameters)
        {
            Algorithm = algorithm;
            Parameters = parameters;
        }

        /// <summary>
        /// Determines whether two algorithms are equal.
        /// </summary>
        /// <param name="ai1">The first algorithm identifier.</param>
        /// <param name="ai2">The second algorithm identifier.</param>
        public static bool AlgorithmsAreEqual(AlgorithmIdentifier ai1, AlgorithmIdentifier ai2)
        {
            // One side null and the other not is unequal; both null counts as equal.
            if (ai1 == null != (ai2 == null)) return false;
            if (ai1 == null) return true;

            // Only the object identifiers are compared here; parameters are ignored.
            return ObjectIdentifier.AreEqual(ai1.Algorithm, ai2.Algorithm);
        }

        /// <summary>
        /// Determines whether two parameters are equal.
        /// </summary>
        /// <param name="ai1">The first algorithm identifier.</param>
        /// <param name="ai2">The second algorithm identifier.</param>
        public static bool ParametersAreEqual(AlgorithmIdentifier ai1, AlgorithmIdentifier ai2)
        {
            if (ai1 == null != (ai2 == null)) return false;
            if (ai1 == null) return true;
            // Null parameters match only null parameters, so an explicit NULL encoding never
            // equals absent parameters.
            if (ai1.Parameters == null != (ai2.Parameters == null)) return false;
            if (ai1.Parameters == null) return true;
            // Parameters are compared byte for byte on their encoded form.
            if (ai1.Parameters.Length != ai2.Parameters.Length) return false;

            for (int i = 0; i < ai1.Parameters.Length; i++)
            {
                if (ai1.Parameters[i] != ai2.Parameters[i])
                {
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Determines whether two algorithm identifiers are equal.
        /// </summary>
        /// <param name="ai1">The first algorithm identifier.</param>
        /// <param name="ai2">The second algorithm identifier.</param>
        public static bool AreEqual(AlgorithmIdentifier ai1, AlgorithmIdentifier ai2)
        {
            return AlgorithmsAreEqual(ai1, ai2) && ParametersAreEqual(ai1, ai2);
        }

        /// <summary>
        /// Converts to an ASN.1 value.
        /// </summary>
        public Sequence ToAsn1()
        {
            var valueList = new List<ASN1Any>();
            valueList.Add(new ObjectIdentifier(Algorithm));
            // Absent parameters are left out of the sequence entirely rather than written as NULL.
            if (Parameters != null)
            {
                valueList.Add(Any.ParseBytes(Parameters));
            }
            return new Sequence(valueList.ToArray());
        }

        /// <summary>
        /// Converts an ASN.1 value to a value.
        /// </summary>
        /// <param name="any">The ASN.1 value.</param>
        public static AlgorithmIdentifier FromAsn1(ASN1Any any)
        {
            var seq = any as Sequence;
            if (seq == null) return null;
            // An empty sequence has no identifier and is rejected with null.
            if (seq.Values.Length < 1) return null;
            var result = new AlgorithmIdentifier();
            // The first element must be an object identifier; anything else fails when reading
            // Values.
            result.Algorithm = (seq.Values[0] as ObjectIdentifier).Values;
            if (seq.Values.Length > 1)
            {
                // Parameters are kept as their re-encoded bytes, so any ASN.1 type is accepted
                // here.
                result.Parameters = seq.Values[1].GetBytes();
            }
            return result;
        }
    }
}
