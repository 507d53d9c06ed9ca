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

            var parsed = VALMEBEX.IceLink.X509.Certificate.FromAsn1(ASN1Any.ParseBytes(der));
            var tbs = parsed.TbsCertificate;
            Assert.Equal("Issuer", tbs.Issuer.GetAttribute(AttributeType.CommonName).AttributeValueAsString());
            Assert.Equal("Subject", tbs.Subject.GetAttribute(AttributeType.CommonName).AttributeValueAsString());
            Assert.Equal(VALMEBEX.IceLink.X509.TbsCertificate.Version3, tbs.Version);
            Assert.Equal(generated.ExpirationDate.ToString("yyyyMMddHHmmss"), tbs.Validity.NotAfter.Value.ToString("yyyyMMddHHmmss"));
            Assert.True(VALMEBEX.IceLink.X509.AlgorithmIdentifier.AreEqual(VALMEBEX.IceLink.X509.AlgorithmIdentifier.Sha1WithRsaEncryption, parsed.SignatureAlgorithm));
            Assert.Equal(der, parsed.ToAsn1().GetBytes());

            var key = VALMEBEX.IceLink.X509.RsaPublicKey.FromAsn1(ASN1Any.ParseBytes(tbs.SubjectPublicKeyInfo.SubjectPublicKey));
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = key.Modulus, Exponent = key.Exponent });
                Assert.True(rsa.VerifyData(tbs.ToAsn1().GetBytes(), "SHA1", parsed.Signature));
                parsed.Signature[0] ^= 1;
                Assert.False(rsa.VerifyData(tbs.ToAsn1().GetBytes(), "SHA1", parsed.Signature));
            }
        }

        [Fact]
        public void TbsCertificateEncodesAUniqueIdAndTheExtensions()
        {
            var generator = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            var keys = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
            keys.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(), 1024));
            var pair = keys.GenerateKeyPair();
            generator.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.One);
            generator.SetIssuerDN(new Org.BouncyCastle.Asn1.X509.X509Name("CN=ids"));
            generator.SetSubjectDN(new Org.BouncyCastle.Asn1.X509.X509Name("CN=ids"));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(pair.Public);
            generator.AddExtension(Org.BouncyCastle.Asn1.X509.X509Extensions.BasicConstraints, true, new Org.BouncyCastle.Asn1.X509.BasicConstraints(true));
            var der = generator.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA256WithRSA", pair.Private)).GetEncoded();
            var tbs = VALMEBEX.IceLink.X509.Certificate.FromAsn1(ASN1Any.ParseBytes(der)).TbsCertificate;
            Assert.NotNull(tbs.Extensions);
            int count = tbs.ToAsn1().Values.Length;

            tbs.SubjectUniqueId = new byte[] { 0x01, 0x02 };
            var values = tbs.ToAsn1().Values;
            Assert.Equal(count + 1, values.Length);
            Assert.Equal(0xA3, values[values.Length - 1].GetBytes()[0]);
        }
    }
}
