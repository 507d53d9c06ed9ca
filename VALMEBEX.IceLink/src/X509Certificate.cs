/*
 * Holds a certificate as its to-be-signed part, signature algorithm and signature bytes, and
 * converts it to and from a three-element ASN.1 sequence. The fingerprint methods re-encode the
 * certificate through ToAsn1 and hash those bytes, so every part must be set before hashing.
 */
using System;
using System.Text;

namespace VALMEBEX.IceLink
{
    internal class X509Certificate
    {
        public X509Certificate()
        {
        }

        public X509TbsCertificate Certificate { get; set; }

        public X509AlgorithmIdentifier SignatureAlgorithm { get; set; }

        public byte[] Signature { get; set; }

        public byte[] GetSha1Fingerprint()
        {
            // The hash covers the re-encoded sequence, not any bytes the certificate was first
            // parsed from.
            var der = ToAsn1().GetBytes();
            return Crypto.GetSha1Hash(der);
        }

        public string GetSha1FingerprintString()
        {
            return BitAssistant.GetHexString(GetSha1Fingerprint()).ToUpper();
        }

        public byte[] GetSha256Fingerprint()
        {
            var der = ToAsn1().GetBytes();
            return Crypto.GetSha256Hash(der);
        }

        public string GetSha256FingerprintString()
        {
            return BitAssistant.GetHexString(GetSha256Fingerprint()).ToUpper();
        }

        public ASN1Sequence ToAsn1()
        {
            var asn1 = new ASN1Sequence(new ASN1Any[] { Certificate.ToAsn1(), SignatureAlgorithm.ToAsn1(), ASN1BitString.FromValueBytes(Signature) });
            return asn1;
        }

        public static X509Certificate FromAsn1(ASN1Any any)
        {
            var asn1 = any as ASN1Sequence;
            if (asn1 == null)
            {
                return null;
            }
            // Anything other than exactly three elements gives null.
            if (asn1.Values.Length != 3)
            {
                return null;
            }
            var cert = new X509Certificate();
            cert.Certificate = X509TbsCertificate.FromAsn1(asn1.Values[0]);
            cert.SignatureAlgorithm = X509AlgorithmIdentifier.FromAsn1(asn1.Values[1]);
            // The third element must be a bit string, or this cast throws; the to-be-signed part
            // and the algorithm may come back null from their own parsers.
            cert.Signature = ((ASN1BitString)asn1.Values[2]).ValueBytes;
            return cert;
        }
    }
}
