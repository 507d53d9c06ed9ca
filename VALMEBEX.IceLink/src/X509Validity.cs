/*
 * Holds a certificate's validity window as two times and converts it to and from a two-element
 * sequence of not-before, then not-after.
 */
namespace VALMEBEX.IceLink
{
    internal class X509Validity
    {
        public X509Validity()
        {
        }

        public X509Validity(X509Time notBefore, X509Time notAfter)
        {
            NotBefore = notBefore;
            NotAfter = notAfter;
        }

        public X509Time NotBefore { get; set; }

        public X509Time NotAfter { get; set; }

        public ASN1Sequence ToAsn1()
        {
            // Both times must be set, since each is converted in turn.
            return new ASN1Sequence(new ASN1Any[] { NotBefore.ToAsn1(), NotAfter.ToAsn1() });
        }

        public static X509Validity FromAsn1(ASN1Any any)
        {
            var asn1 = any as ASN1Sequence;
            if (asn1 == null)
            {
                return null;
            }
            // Fewer than two elements give null; further elements are ignored.
            if (asn1.Values.Length < 2)
            {
                return null;
            }
            // A time element that is neither UTC nor generalized leaves that bound null.
            return new X509Validity()
            {
                NotBefore = X509Time.FromAsn1(asn1.Values[0]), NotAfter = X509Time.FromAsn1(asn1.Values[1])
            };
        }
    }
}
