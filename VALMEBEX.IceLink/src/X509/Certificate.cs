/*
 * Maps a certificate to and from a three-element ASN.1 sequence: the to-be-signed part, the
 * signature algorithm identifier and the signature as a bit string. Each part is converted by its
 * own type's ToAsn1 or FromAsn1.
 */
using Any = VALMEBEX.IceLink.ASN1Any;
using BitString = VALMEBEX.IceLink.ASN1BitString;
using Sequence = VALMEBEX.IceLink.ASN1Sequence;

namespace VALMEBEX.IceLink.X509
{
    internal class Certificate
    {
        public TbsCertificate TbsCertificate { get; set; }
        
        public AlgorithmIdentifier SignatureAlgorithm { get; set; }
        
        public byte[] Signature { get; set; }

        public Sequence ToAsn1()
        {
            // The element order here is the order FromAsn1 reads back by index.
            return new Sequence(new Any[] { TbsCertificate.ToAsn1(),
                                            SignatureAlgorithm.ToAsn1(),
                                            new BitString(Signature)});
        }

        public static Certificate FromAsn1(ASN1Any any)
        {
            var seq = any as Sequence;
            if (seq == null) return null;
            // Exactly three elements are required; any other count returns null.
            if (seq.Values.Length != 3) return null;
            return new Certificate
            {
                TbsCertificate = TbsCertificate.FromAsn1(seq.Values[0]),
                SignatureAlgorithm = AlgorithmIdentifier.FromAsn1(seq.Values[1]),
                Signature = (seq.Values[2] as BitString).ValueBytes
            };
        }
    }
}
