/*
 * Holds a certificate's extension list and converts it to and from a sequence with one inner
 * sequence per extension.
 */
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.IceLink
{
    internal class X509Extensions
    {
        public X509Extensions()
        {
        }

        public X509Extensions(X509Extension[] extensions)
        {
            Extensions = extensions;
        }

        public X509Extension[] Extensions { get; set; }

        public ASN1Sequence ToAsn1()
        {
            var asn1Values = new List<ASN1Any>();
            // Extensions must be set; a null array throws here, while an empty one gives an empty
            // sequence.
            foreach (var e in Extensions)
            {
                asn1Values.Add(e.ToAsn1());
            }
            return new ASN1Sequence(asn1Values.ToArray());
        }

        public static X509Extensions FromAsn1(ASN1Any any)
        {
            var asn1 = (any as ASN1Sequence);
            if (asn1 == null)
            {
                return null;
            }
            var extensions = new X509Extensions();
            var extensionList = new List<X509Extension>();
            foreach (var asn1Value in asn1.Values)
            {
                // An element that is not a sequence of at least two parts is added as a null
                // entry, not skipped.
                extensionList.Add(X509Extension.FromAsn1(asn1Value));
            }
            extensions.Extensions = extensionList.ToArray();
            return extensions;
        }
    }
}
