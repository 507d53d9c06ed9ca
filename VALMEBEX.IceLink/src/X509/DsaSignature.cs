/*
 * Converts a signature held as two byte arrays, R and S, to and from an ASN.1 sequence of two
 * integers. FromAsn1 reads the first two integers back and then drops a leading zero byte from
 * either value when its length is odd.
 */
using System.Collections.Generic;
using System.Linq;
using Any = VALMEBEX.IceLink.ASN1Any;
using Integer = VALMEBEX.IceLink.ASN1Integer;
using Sequence = VALMEBEX.IceLink.ASN1Sequence;

namespace VALMEBEX.IceLink.X509
{
    internal class DsaSignature
    {
        public byte[] R { get; set; }
        
        public byte[] S { get; set; }

        public Sequence ToAsn1()
        {
            var valueList = new List<Any>();
            valueList.Add(new Integer(R));
            valueList.Add(new Integer(S));
            return new Sequence(valueList.ToArray());
        }

        public static DsaSignature FromAsn1(ASN1Any any)
        {
            var seq = any as Sequence;
            if (seq == null) return null;
            // Fewer than two elements returns null; elements after the second are ignored.
            if (seq.Values.Length < 2) return null;
            var result = new DsaSignature();
            int i = 0;
            result.R = (seq.Values[i++] as Integer).Value;
            result.S = (seq.Values[i++] as Integer).Value;
            
            // Odd-length values with a leading zero sign byte have that byte dropped.
            if (result.R.Length % 2 == 1 && result.R[0] == 0)
            {
                // Example: a 33-byte R beginning 00 becomes 32 bytes, while a 32-byte R beginning
                // 00 is kept because its length is even.
                result.R = BitAssistant.SubArray(result.R, 1);
            }
            if (result.S.Length % 2 == 1 && result.S[0] == 0)
            {
                result.S = BitAssistant.SubArray(result.S, 1);
            }
            
            return result;
        }
    }
}
