/*
 * Tests that the VALMEBEX.IceLink.X509 classes parse the DER of a certificate made by
 * Certificate.GenerateCertificate and re-encode it byte for byte. They also check that the
 * embedded RSA key verifies the signature, and that the optional TbsCertificate fields survive an
 * encode and parse round trip. A further test checks that RsaPrivateKey writes minimal positive
 * integers. Each test decodes with ASN1Any.ParseBytes and then the matching FromAsn1, and no state
 * is shared between tests.
 */
using System;
using System.Security.Cryptography;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.X501;
using Xunit;

namespace VALMEBEX.Tests.OtherVersion
{
    /// <summary>
    /// The other version's X509/X501 classes (on the main ASN1* classes) read a certificate that the
    /// main Certificate generated; they offer parsing and encoding, not generation or signing.
    /// </summary>
    public class OtherX509Tests
    {
        [Fact]
        public void ParsesAGeneratedCertificateAndItsSignatureVerifies()
        {
            var generated = Certificate.GenerateCertificate("Issuer", "Subject", DateTime.UtcNow.AddDays(1));
            var der = generated.GetBytes();

            // The full name picks the parsing X509.Certificate rather than the unqualified
            // Certificate used above to generate.
            var parsed = VALMEBEX.IceLink.X509.Certificate.FromAsn1(ASN1Any.ParseBytes(der));
            var tbs = parsed.TbsCertificate;
            Assert.Equal("Issuer", tbs.Issuer.GetAttribute(AttributeType.CommonName).AttributeValueAsString());
            Assert.Equal("Subject", tbs.Subject.GetAttribute(AttributeType.CommonName).AttributeValueAsString());
            Assert.Equal(VALMEBEX.IceLink.X509.TbsCertificate.Version3, tbs.Version);
            // Only whole seconds in a fixed format are compared, so sub-second parts of the
            // generated expiration date cannot fail the check.
            Assert.Equal(generated.ExpirationDate.ToString("yyyyMMddHHmmss"), tbs.Validity.NotAfter.Value.ToString("yyyyMMddHHmmss"));
            Assert.True(VALMEBEX.IceLink.X509.AlgorithmIdentifier.AreEqual(VALMEBEX.IceLink.X509.AlgorithmIdentifier.Sha1WithRsaEncryption, parsed.SignatureAlgorithm));
            // Re-encoding the parsed tree must give back the exact input DER, so nothing is lost,
            // reordered or re-encoded differently.
            Assert.Equal(der, parsed.ToAsn1().GetBytes());

            // SubjectPublicKey holds DER itself, so it is parsed a second time to reach the
            // modulus and exponent.
            var key = VALMEBEX.IceLink.X509.RsaPublicKey.FromAsn1(ASN1Any.ParseBytes(tbs.SubjectPublicKeyInfo.SubjectPublicKey));
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = key.Modulus, Exponent = key.Exponent });
                // The signature covers the encoded TbsCertificate and verifies with the subject's
                // own key, even though issuer and subject names differ.
                Assert.True(rsa.VerifyData(tbs.ToAsn1().GetBytes(), "SHA1", parsed.Signature));
                // Flipping one bit of the signature must make verification fail, showing the check
                // depends on the signature bytes.
                parsed.Signature[0] ^= 1;
                Assert.False(rsa.VerifyData(tbs.ToAsn1().GetBytes(), "SHA1", parsed.Signature));
            }
        }

        [Fact]
        public void TbsCertificateEncodesAUniqueIdAndTheExtensions()
        {
            var der = VALMEBEX.Tests.IceLink.IceLinkOfferTests.CertificateWithACriticalExtension("ids");
            var tbs = VALMEBEX.IceLink.X509.Certificate.FromAsn1(ASN1Any.ParseBytes(der)).TbsCertificate;
            Assert.NotNull(tbs.Extensions);
            // Number of top-level TbsCertificate fields before a subject unique id is added.
            int count = tbs.ToAsn1().Values.Length;

            tbs.SubjectUniqueId = new byte[] { 0x01, 0x02 };
            var values = tbs.ToAsn1().Values;
            Assert.Equal(count + 1, values.Length);
            // 0xA3 is the constructed context tag [3] that holds X.509 extensions, so the
            // extensions must stay last after the new field is inserted.
            Assert.Equal(0xA3, values[values.Length - 1].GetBytes()[0]);
        }

        [Fact]
        public void TbsCertificateReadsBackItsUniqueIdsAndTheExtensions()
        {
            var tbs = VALMEBEX.IceLink.X509.Certificate.FromAsn1(ASN1Any.ParseBytes(VALMEBEX.Tests.IceLink.IceLinkOfferTests.CertificateWithACriticalExtension("ids"))).TbsCertificate;
            tbs.IssuerUniqueId = new byte[] { 0x01, 0x02 };
            tbs.SubjectUniqueId = new byte[] { 0x03 };
            // Parsing the encoded bytes again proves that both unique ids and the extensions are
            // written and read back.
            var read = VALMEBEX.IceLink.X509.TbsCertificate.FromAsn1(ASN1Any.ParseBytes(tbs.ToAsn1().GetBytes()));
            Assert.Equal(tbs.IssuerUniqueId, read.IssuerUniqueId);
            Assert.Equal(tbs.SubjectUniqueId, read.SubjectUniqueId);
            Assert.Equal(tbs.Extensions.ToAsn1().GetBytes(), read.Extensions.ToAsn1().GetBytes());
        }

        [Fact]
        public void RsaPrivateKeyWritesEachIntegerAsAMinimalPositiveOne()
        {
            // 0x80 has its top bit set, so its positive DER INTEGER needs a leading 0x00 byte;
            // 0x7F does not and must gain no padding.
            byte[] odd = { 0x80, 0x01, 0x02 }, even = { 0x7F, 0x01 };
            var values = new VALMEBEX.IceLink.X509.RsaPrivateKey(even, new byte[] { 0x03 }, even, odd, even, odd, even, odd).ToAsn1().Values;
            // DerInteger over a BigInteger with sign 1 gives the reference minimal positive
            // encoding for each value.
            Assert.Equal(new Org.BouncyCastle.Asn1.DerInteger(new Org.BouncyCastle.Math.BigInteger(1, odd)).GetEncoded(), values[6].GetBytes());
            Assert.Equal(new Org.BouncyCastle.Asn1.DerInteger(new Org.BouncyCastle.Math.BigInteger(1, even)).GetEncoded(), values[7].GetBytes());
        }
    }
}
