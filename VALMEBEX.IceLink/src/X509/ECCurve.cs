/*
 * Holds a curve's A and B coefficients and an optional seed, encoded as a sequence of two octet
 * strings followed, when a seed is set, by a bit string. FromAsn1 reads the same layout back by
 * position.
 */
using System.Collections.Generic;
using System.Linq;
using BitString = VALMEBEX.IceLink.ASN1BitString;
using OctetString = VALMEBEX.IceLink.ASN1OctetString;
using Sequence = VALMEBEX.IceLink.ASN1Sequence;

namespace VALMEBEX.IceLink.X509
{
    internal class ECCurve
    {
        public byte[] A { get; set; }
        
        public byte[] B { get; set; }
        
        public byte[] Seed { get; set; }

        public VALMEBEX.IceLink.ASN1Any ToAsn1()
        {
            var valueList = new List<ASN1Any>();
            valueList.Add(new OctetString(A));
            valueList.Add(new OctetString(B));
            // A null seed is left out entirely, so the sequence has two elements instead of three.
            if (Seed != null)
            {
                valueList.Add(new BitString(Seed));
            }
            return new Sequence(valueList.ToArray());
        }

        public static ECCurve FromAsn1(ASN1Any any)
        {
            var seq = any as Sequence;
            if (seq == null) return null;
            if (seq.Values.Length < 2) return null;
            var result = new ECCurve();
            int i = 0;
            result.A = (seq.Values[i++] as OctetString).ValueBytes;
            result.B = (seq.Values[i++] as OctetString).ValueBytes;
            // A third element, when present, is taken as the seed; any later elements are ignored.
            if (seq.Values.Length > 2)
            {
                result.Seed = (seq.Values[i++] as BitString).ValueBytes;
            }
            return result;
        }
    }
}
