/*
 * Holds a list of extensions and encodes them as one ASN.1 sequence, with each element converted
 * by Extension.
 */
using System.Collections.Generic;
using System.Linq;
using Any = VALMEBEX.IceLink.ASN1Any;
using Sequence = VALMEBEX.IceLink.ASN1Sequence;

namespace VALMEBEX.IceLink.X509
{
    internal class Extensions
    {
        public Extension[] Values { get; set; }

        public Extensions()
        {

        }

        public Extensions(Extension[] values)
        {
            this.Values = values;
        }

        public Sequence ToAsn1()
        {
            var valueList = new List<Any>();
            // Values must be non-null here; an empty array produces an empty sequence.
            foreach (var value in Values)
            {
                valueList.Add(value.ToAsn1());
            }
            return new Sequence(valueList.ToArray());
        }

        public static Extensions FromAsn1(ASN1Any any)
        {
            var seq = any as Sequence;
            if (seq == null) return null;
            
            var result = new Extensions();
            var valueList = new List<Extension>();
            
            foreach (var value in seq.Values)
            {
                // Each element is parsed on its own, and one that Extension.FromAsn1 rejects is
                // kept as a null entry rather than dropped, so positions match the input.
                valueList.Add(Extension.FromAsn1(value));
            }

            result.Values = valueList.ToArray();
            
            return result;
        }
    }
}
