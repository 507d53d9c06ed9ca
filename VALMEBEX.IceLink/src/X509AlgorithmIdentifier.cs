/*
 * Pairs an algorithm object identifier, held as its arc numbers, with optional parameters held as
 * already encoded ASN.1 bytes. The static properties build a fresh instance on each get, so a
 * caller may change the result without affecting other callers. The RSA properties carry encoded
 * NULL parameters, and DsaWithSha1 carries none. ToAsn1 and FromAsn1 convert to and from a
 * sequence of the identifier and optional parameters, and the equality helpers compare the
 * identifier and the parameter bytes separately.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink
{
    internal class X509AlgorithmIdentifier
    {
        public X509AlgorithmIdentifier()
        {
        }

        /// <summary>
        /// Leaves Parameters null, so ToAsn1 writes the identifier alone.
        /// </summary>
        public X509AlgorithmIdentifier(long[] algorithm)
            : this(algorithm, null)
        {
        }

        public X509AlgorithmIdentifier(long[] algorithm, byte[] parameters)
        {
            Algorithm = algorithm;
            Parameters = parameters;
        }

        public static X509AlgorithmIdentifier RsaEncryption
        {
            // Parameters hold the encoding of an ASN.1 NULL, in the same byte form FromAsn1 keeps
            // for a parsed parameters element, so the two can be compared byte for byte.
            get { return new X509AlgorithmIdentifier(new long[] { 1, 2, 840, 113549, 1, 1, 1 }, new ASN1Null().GetBytes()); }
        }

        public static X509AlgorithmIdentifier Md2WithRsaEncryption
        {
            get { return new X509AlgorithmIdentifier(new long[] { 1, 2, 840, 113549, 1, 1, 2 }, new ASN1Null().GetBytes()); }
        }

        public static X509AlgorithmIdentifier Md5WithRsaEncryption
        {
            get { return new X509AlgorithmIdentifier(new long[] { 1, 2, 840, 113549, 1, 1, 4 }, new ASN1Null().GetBytes()); }
        }

        public static X509AlgorithmIdentifier Sha1WithRsaEncryption
        {
            get { return new X509AlgorithmIdentifier(new long[] { 1, 2, 840, 113549, 1, 1, 5 }, new ASN1Null().GetBytes()); }
        }

        public static X509AlgorithmIdentifier Sha256WithRsaEncryption
        {
            get { return new X509AlgorithmIdentifier(new long[] { 1, 2, 840, 113549, 1, 1, 11 }, new ASN1Null().GetBytes()); }
        }

        public static X509AlgorithmIdentifier Sha384WithRsaEncryption
        {
            get { return new X509AlgorithmIdentifier(new long[] { 1, 2, 840, 113549, 1, 1, 12 }, new ASN1Null().GetBytes()); }
        }

        public static X509AlgorithmIdentifier Sha512WithRsaEncryption
        {
            get { return new X509AlgorithmIdentifier(new long[] { 1, 2, 840, 113549, 1, 1, 13 }, new ASN1Null().GetBytes()); }
        }

        public static X509AlgorithmIdentifier DsaWithSha1
        {
            // No parameters, so ParametersAreEqual reports this as different from any identifier
            // whose Parameters is set, even when they are set to a NULL.
            get { return new X509AlgorithmIdentifier(new long[] { 1, 2, 840, 10040, 4, 3 }); }
        }

        public long[] Algorithm { get; set; }

        public byte[] Parameters { get; set; }

        public static bool AlgorithmsAreEqual(X509AlgorithmIdentifier ai1, X509AlgorithmIdentifier ai2)
        {
            // The is test is false for null, so this catches exactly one argument being null.
            if ((ai1 is X509AlgorithmIdentifier) != (ai2 is X509AlgorithmIdentifier))
            {
                return false;
            }
            if (ai1 == null)
            {
                // Two null identifiers count as equal.
                return true;
            }
            // Only the arcs are compared here; Parameters is left to ParametersAreEqual.
            return ASN1ObjectIdentifier.AreEqual(ai1.Algorithm, ai2.Algorithm);
        }

        public static bool ParametersAreEqual(X509AlgorithmIdentifier ai1, X509AlgorithmIdentifier ai2)
        {
            if ((ai1 is X509AlgorithmIdentifier) != (ai2 is X509AlgorithmIdentifier))
            {
                return false;
            }
            if (ai1 == null)
            {
                return true;
            }
            // Same null test for the parameter arrays: one null gives false, and both null gives
            // true.
            if ((ai1.Parameters is byte[]) != (ai2.Parameters is byte[]))
            {
                return false;
            }
            if (ai1.Parameters == null)
            {
                return true;
            }
            // Arrays of different length differ; otherwise each byte is compared, so { 5, 0 }
            // matches { 5, 0 } while { 5, 0 } against { 5, 1 } fails at index 1.
            if (ai1.Parameters.Length != ai2.Parameters.Length)
            {
                return false;
            }
            for (var i = 0; i < ai1.Parameters.Length; i++)
            {
                if (ai1.Parameters[i] != ai2.Parameters[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static bool AreEqual(X509AlgorithmIdentifier ai1, X509AlgorithmIdentifier ai2)
        {
            // Both parts must match; two null identifiers pass both checks and are equal.
            return (AlgorithmsAreEqual(ai1, ai2) && ParametersAreEqual(ai1, ai2));
        }

        public ASN1Sequence ToAsn1()
        {
            var asn1Values = new List<ASN1Any>();
            asn1Values.Add(new ASN1ObjectIdentifier(Algorithm));
            if (Parameters != null)
            {
                // Parameters are re-parsed from their bytes, so they must hold one complete
                // encoded element.
                asn1Values.Add(ASN1Any.ParseBytes(Parameters));
            }
            return new ASN1Sequence(asn1Values.ToArray());
        }

        public static X509AlgorithmIdentifier FromAsn1(ASN1Any any)
        {
            var asn1 = (any as ASN1Sequence);
            if (asn1 == null)
            {
                return null;
            }
            // An empty sequence has no identifier and gives null.
            if (asn1.Values.Length < 1)
            {
                return null;
            }
            var algorithmIdentifier = new X509AlgorithmIdentifier();
            // The first element must be an object identifier; any other element type makes this
            // cast throw.
            algorithmIdentifier.Algorithm = ((ASN1ObjectIdentifier)asn1.Values[0]).Values;
            if (asn1.Values.Length > 1)
            {
                // Only the second element is kept, as its encoded bytes; any further elements are
                // ignored.
                algorithmIdentifier.Parameters = asn1.Values[1].GetBytes();
            }
            return algorithmIdentifier;
        }
    }
}
