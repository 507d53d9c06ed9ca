/*
 * Pairs an algorithm identifier with public key bytes, encoded as an ASN.1 sequence of the
 * identifier followed by a bit string.
 */
using System.Collections.Generic;
using System.Linq;
using Any = VALMEBEX.IceLink.ASN1Any;
using BitString = VALMEBEX.IceLink.ASN1BitString;
using Sequence = VALMEBEX.IceLink.ASN1Sequence;

namespace VALMEBEX.IceLink.X509
{
    internal class PublicKeyInfo
    {
        public AlgorithmIdentifier Algorithm { get; set; }
        
        public byte[] PublicKey { get; set; }

        /// <summary>
        /// Algorithm must be set; PublicKey becomes the bit string contents.
        /// </summary>
        public Sequence ToAsn1()
        {
            var valueList = new List<Any>();
            valueList.Add(Algorithm.ToAsn1());
            valueList.Add(new BitString(PublicKey));
            return new Sequence(valueList.ToArray());
        }

        public static PublicKeyInfo FromAsn1(ASN1Any any)
        {
            var seq = any as Sequence;
            if (seq == null) return null;
            // At least two elements are required; anything after the bit string is ignored, and
            // the key bytes are returned without interpretation.
            if (seq.Values.Length < 2) return null;
            var result = new PublicKeyInfo();
            int i = 0;
            result.Algorithm = AlgorithmIdentifier.FromAsn1(seq.Values[i++]);
            result.PublicKey = (seq.Values[i++] as BitString).ValueBytes;
            return result;
        }
    }
}
