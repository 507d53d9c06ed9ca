using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using VALMEBEX.IceLink;
using Xunit;

namespace VALMEBEX.Tests.IceLink
{
	/// <summary>
	/// Links on 127.0.0.1 create offers and answers: the SDP fingerprint is that of the DTLS
	/// certificate, and offer, answer and trickled candidates travel as JSON (the signalling form
	/// 001 uses).
	/// </summary>
	public class IceLinkOfferTests
	{
		private static Link CreateLink(Certificate certificate, List<Candidate> candidates)
		{
			var link = new Link();
			link.DtlsCertificate = certificate;
			link.PrivateIPAddresses = new[] { "127.0.0.1" };
			link.OnCandidate += e => { lock (candidates) { candidates.Add(e.Candidate); } };

			var stream = new VALMEBEX.IceLink.Stream(StreamType.Audio, StreamProtocol.Rtp, new[] { new StreamFormat("opus", 48000, "2") }, EncryptionMode.Default);
			var initialized = new ManualResetEventSlim();
			link.Initialize(null, null, null, null, new[] { stream }, l => initialized.Set());
			Assert.True(initialized.Wait(5000));
			return link;
		}

		private static T Await<T>(System.Threading.Tasks.Task<T> task)
		{
			Assert.True(task.Wait(10000));
			return task.Result;
		}

		/// <summary>
		/// The DER of a self-signed certificate that another library generated, with a critical
		/// BasicConstraints extension.
		/// </summary>
		internal static byte[] CertificateWithACriticalExtension(string commonName)
		{
			var generator = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
			var keys = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
			keys.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(), 1024));
			var pair = keys.GenerateKeyPair();
			generator.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.One);
			generator.SetIssuerDN(new Org.BouncyCastle.Asn1.X509.X509Name("CN=" + commonName));
			generator.SetSubjectDN(new Org.BouncyCastle.Asn1.X509.X509Name("CN=" + commonName));
			generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
			generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
			generator.SetPublicKey(pair.Public);
			generator.AddExtension(Org.BouncyCastle.Asn1.X509.X509Extensions.BasicConstraints, true, new Org.BouncyCastle.Asn1.X509.BasicConstraints(true));
			return generator.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA256WithRSA", pair.Private)).GetEncoded();
		}

		[Fact]
		public void OfferCarriesTheFingerprintOfTheGeneratedCertificate()
		{
			var certificate = Certificate.GenerateCertificate();
			byte[] der = certificate.GetBytes();

			// The certificate is valid DER that another parser reads, and its own parser checks
			// the self-signature (a changed signature byte fails). A parsed certificate, also one
			// with a critical extension (BOOLEAN TRUE, 0xFF), answers with the DER it was parsed
			// from, and so does the re-encoding.
			byte[] critical = CertificateWithACriticalExtension("critical");
			foreach (var bytes in new[] { der, critical })
			{
				var parsed = Certificate.ParseBytes(bytes);
				Assert.Equal(bytes, parsed.GetBytes());
				Assert.Equal(SHA1.Create().ComputeHash(bytes), parsed.GetSha1Fingerprint());
				Assert.Equal(SHA256.Create().ComputeHash(bytes), parsed.GetSha256Fingerprint());
				Assert.Equal(bytes, X509Certificate.FromAsn1(ASN1Any.ParseBytes(bytes)).ToAsn1().GetBytes());
			}
			byte[] tampered = (byte[])der.Clone();
			tampered[tampered.Length - 1] ^= 0x01;
			Assert.Null(Certificate.ParseBytes(tampered));
			Assert.Equal(new System.Security.Cryptography.X509Certificates.X509Certificate2(der).GetCertHash(), certificate.GetSha1Fingerprint());

			var link = CreateLink(certificate, new List<Candidate>());
			try
			{
				var offer = Await(link.CreateOfferAsync(new CreateArgs())).OfferAnswer;
				Assert.True(offer.IsOffer);
				SDPFingerprintAttribute fingerprint = null;
				foreach (var media in SDPMessage.Parse(offer.SdpMessage).MediaDescriptions)
				{
					foreach (var attribute in media.MediaAttributes)
					{
						fingerprint = fingerprint ?? attribute as SDPFingerprintAttribute;
					}
				}
				Assert.NotNull(fingerprint);
				Assert.Equal("sha-256", fingerprint.HashFunction);
				byte[] expected;
				using (var sha256 = SHA256.Create())
				{
					expected = sha256.ComputeHash(der);
				}
				Assert.Equal(BitConverter.ToString(expected).Replace("-", ""), fingerprint.Fingerprint.Replace(":", "").ToUpperInvariant());
			}
			finally
			{
				link.Close();
			}
		}

		[Fact]
		public void X509TbsCertificateEncodesAUniqueIdAndTheExtensions()
		{
			var der = CertificateWithACriticalExtension("ids");
			var tbs = X509Certificate.FromAsn1(ASN1Any.ParseBytes(der)).Certificate;
			Assert.NotNull(tbs.Extensions);
			int count = tbs.ToAsn1().Values.Length;

			tbs.IssuerUniqueId = new byte[] { 0x01, 0x02 };
			var values = tbs.ToAsn1().Values;
			Assert.Equal(count + 1, values.Length);
			Assert.Equal(0xA3, values[values.Length - 1].GetBytes()[0]);
		}

		[Fact]
		public void X509TbsCertificateReadsBackItsUniqueIdsAndTheExtensions()
		{
			var tbs = X509Certificate.FromAsn1(ASN1Any.ParseBytes(CertificateWithACriticalExtension("ids"))).Certificate;
			tbs.IssuerUniqueId = new byte[] { 0x01, 0x02 };
			tbs.SubjectUniqueId = new byte[] { 0x03 };
			var read = X509TbsCertificate.FromAsn1(ASN1Any.ParseBytes(tbs.ToAsn1().GetBytes()));
			Assert.Equal(tbs.IssuerUniqueId, read.IssuerUniqueId);
			Assert.Equal(tbs.SubjectUniqueId, read.SubjectUniqueId);
			Assert.Equal(tbs.Extensions.ToAsn1().GetBytes(), read.Extensions.ToAsn1().GetBytes());
		}

		[Fact]
		public void X509RsaPrivateKeyWritesEachIntegerAsAMinimalPositiveOne()
		{
			// A CRT value of odd length with the top bit set needs a leading zero; one of even
			// length with the top bit clear takes none.
			byte[] odd = { 0x80, 0x01, 0x02 }, even = { 0x7F, 0x01 };
			var values = new X509RsaPrivateKey(even, new byte[] { 0x03 }, even, odd, even, odd, even, odd).ToAsn1().Values;
			Assert.Equal(new Org.BouncyCastle.Asn1.DerInteger(new Org.BouncyCastle.Math.BigInteger(1, odd)).GetEncoded(), values[6].GetBytes());
			Assert.Equal(new Org.BouncyCastle.Asn1.DerInteger(new Org.BouncyCastle.Math.BigInteger(1, even)).GetEncoded(), values[7].GetBytes());
		}

		[Fact]
		public void ObjectIdentifierWithAZeroArcEncodes()
		{
			// 2.5.29.32.0 is anyPolicy: the last arc is 0, which encodes as one 0x00 byte.
			var oid = new ASN1ObjectIdentifier(new long[] { 2, 5, 29, 32, 0 });
			Assert.Equal(new Org.BouncyCastle.Asn1.DerObjectIdentifier("2.5.29.32.0").GetEncoded(), oid.GetBytes());
		}

		[Fact]
		public void BmpStringIsWrittenAndReadAsTwoByteBigEndianCharacters()
		{
			// BMPString contents are two-byte big-endian characters, as another encoder writes them.
			byte[] standard = new Org.BouncyCastle.Asn1.DerBmpString("Gr\u00fc\u00dfe").GetEncoded();
			Assert.Equal(standard, new ASN1BmpString("Gr\u00fc\u00dfe").GetBytes());
			Assert.Equal("Gr\u00fc\u00dfe", ((ASN1BmpString)ASN1Any.ParseBytes(standard)).Value);
		}

		[Fact]
		public void CanceledTaskRejectsItsPromise()
		{
			var canceled = new CancellationTokenSource();
			canceled.Cancel();
			var promise = System.Threading.Tasks.Task.FromCanceled<string>(canceled.Token).AsPromise();
			var plainPromise = ((System.Threading.Tasks.Task)System.Threading.Tasks.Task.FromCanceled(canceled.Token)).AsPromise();
			Assert.True(SpinWait.SpinUntil(() => promise.State != FutureState.Pending && plainPromise.State != FutureState.Pending, 5000));
			Assert.Equal(FutureState.Rejected, promise.State);
			Assert.Equal(FutureState.Rejected, plainPromise.State);
		}

		[Fact]
		public void OfferAnswerAndCandidatesTravelAsJson()
		{
			// The signalling path of 001: offer, answer and trickled candidates go across as JSON.
			var offererCandidates = new List<Candidate>();
			var offerer = CreateLink(Certificate.GenerateCertificate(), offererCandidates);
			var answerer = CreateLink(Certificate.GenerateCertificate(), new List<Candidate>());
			try
			{
				var offer = Await(offerer.CreateOfferAsync(new CreateArgs())).OfferAnswer;
				var offerCopy = OfferAnswer.FromJson(offer.ToJson());
				Assert.Equal(offer.SdpMessage, offerCopy.SdpMessage);
				Assert.Equal(offer.TieBreaker, offerCopy.TieBreaker);
				Assert.True(offerCopy.IsOffer);

				Await(answerer.AcceptAsync(new AcceptArgs(offerCopy)));
				var answer = Await(answerer.CreateAnswerAsync(new CreateArgs())).OfferAnswer;
				var answerCopy = OfferAnswer.FromJson(answer.ToJson());
				Assert.False(answerCopy.IsOffer);
				Await(offerer.AcceptAsync(new AcceptArgs(answerCopy)));

				// Local candidates are released once the answer is in.
				Candidate candidate = null;
				var deadline = DateTime.UtcNow.AddSeconds(5);
				while (candidate == null && DateTime.UtcNow < deadline)
				{
					lock (offererCandidates) { if (offererCandidates.Count > 0) { candidate = offererCandidates[0]; } }
					Thread.Sleep(20);
				}
				Assert.NotNull(candidate);
				var candidateCopy = Candidate.FromJson(candidate.ToJson());
				Assert.Equal(candidate.SdpCandidateAttribute, candidateCopy.SdpCandidateAttribute);
				Assert.Equal(candidate.SdpMediaIndex, candidateCopy.SdpMediaIndex);
				Assert.Contains("127.0.0.1", candidateCopy.SdpCandidateAttribute);
				Assert.Equal(CandidateType.Private, candidateCopy.Type);
				// Conference only trusts private-only candidate sets: a reflexive candidate must not count as private.
				Assert.Equal(CandidateType.Public, new Candidate { SdpCandidateAttribute = "a=candidate:2 1 udp 1694498815 127.0.0.2 50002 typ srflx" }.Type);
				answerer.AddRemoteCandidate(candidateCopy);
			}
			finally
			{
				offerer.Close();
				answerer.Close();
			}
		}
	}
}
