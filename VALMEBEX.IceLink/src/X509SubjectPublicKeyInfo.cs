/*
 * Pairs a public key's algorithm identifier with its raw key bytes and converts them to and from a
 * sequence whose second element is a bit string.
 */
namespace VALMEBEX.IceLink
{
    internal class X509SubjectPublicKeyInfo
    {
        public X509SubjectPublicKeyInfo()
        {
        }

        public X509AlgorithmIdentifier Algorithm { get; set; }

        public byte[] SubjectPublicKey { get; set; }

        public ASN1Sequence ToAsn1()
        {
            // Both properties must be set; the key bytes are wrapped as a bit string.
            return new ASN1Sequence(new ASN1Any[] { Algorithm.ToAsn1(), ASN1BitString.FromValueBytes(SubjectPublicKey) });
        }

        public static X509SubjectPublicKeyInfo FromAsn1(ASN1Any any)
        {
            var asn1 = any as ASN1Sequence;
            if (asn1 == null)
            {
                return null;
            }
            // Fewer than two elements give null; elements after the second are ignored.
            if (asn1.Values.Length < 2)
            {
                return null;
            }
            return new X509SubjectPublicKeyInfo()
            {
                Algorithm = X509AlgorithmIdentifier.FromAsn1(asn1.Values[0]), SubjectPublicKey = ((ASN1BitString)asn1.Values[1]).ValueBytes
            };
        }
    }
}
