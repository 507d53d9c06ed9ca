/*
 * Exercises the Sdp.Message and Stun.Message codecs. A three-media offer (audio, video and a data
 * channel) is parsed, printed and parsed again, and the printed text must be stable and keep its
 * key lines. STUN binding requests are written into DataBuffers and read back with ReadFrom, to
 * check the integrity key, the fingerprint and a message written at an offset. Two more tests
 * cover the connection-attempt type and the mapping of STUN error 440. CreateRequest builds the
 * shared binding request, with its integrity keyed by the raw bytes passed in.
 */
using System;
using System.Text;
using VALMEBEX.IceLink;
using Xunit;

namespace VALMEBEX.Tests.OtherVersion
{
    /// <summary>
    /// The other version's SDP (Sdp.Message) and STUN (Stun.Message) codecs.
    /// </summary>
    public class OtherSdpStunTests
    {
        /// <summary>
        /// Session part followed by three media sections, every line ending in CRLF. Candidate, ICE
        /// credentials and fingerprint appear only in the audio section.
        /// </summary>
        private const string Offer =
            "v=0\r\n" +
            "o=- 4611731400430051336 2 IN IP4 127.0.0.1\r\n" +
            "s=-\r\n" +
            "t=0 0\r\n" +
            "a=group:BUNDLE 0 1 2\r\n" +
            "a=msid-semantic: WMS\r\n" +
            "m=audio 9 UDP/TLS/RTP/SAVPF 111 0\r\n" +
            "c=IN IP4 127.0.0.1\r\n" +
            "a=rtcp:9 IN IP4 0.0.0.0\r\n" +
            "a=candidate:1 1 udp 2122260223 127.0.0.1 50000 typ host\r\n" +
            "a=ice-ufrag:abcd\r\n" +
            "a=ice-pwd:abcdefghijklmnopqrstuvwx\r\n" +
            "a=fingerprint:sha-256 AA:BB:CC:DD:EE:FF:00:11:22:33:44:55:66:77:88:99:AA:BB:CC:DD:EE:FF:00:11:22:33:44:55:66:77:88:99\r\n" +
            "a=setup:actpass\r\n" +
            "a=mid:0\r\n" +
            "a=sendrecv\r\n" +
            "a=rtcp-mux\r\n" +
            "a=rtpmap:111 opus/48000/2\r\n" +
            "a=fmtp:111 minptime=10;useinbandfec=1\r\n" +
            "a=rtpmap:0 PCMU/8000\r\n" +
            "a=ssrc:1001 cname:audio\r\n" +
            "m=video 9 UDP/TLS/RTP/SAVPF 96\r\n" +
            "c=IN IP4 127.0.0.1\r\n" +
            "a=mid:1\r\n" +
            "a=sendrecv\r\n" +
            "a=rtcp-mux\r\n" +
            "a=rtpmap:96 VP8/90000\r\n" +
            "a=rtcp-fb:96 nack pli\r\n" +
            "a=ssrc:2002 cname:video\r\n" +
            "m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\n" +
            "c=IN IP4 127.0.0.1\r\n" +
            "a=mid:2\r\n" +
            "a=sctp-port:5000\r\n" +
            "a=max-message-size:262144\r\n";

        [Fact]
        public void SdpOfferWithAudioVideoAndDataChannelRoundTrips()
        {
            var message = VALMEBEX.IceLink.Sdp.Message.Parse(Offer);
            var text = message.ToString();
            var again = VALMEBEX.IceLink.Sdp.Message.Parse(text);

            Assert.Equal(3, again.MediaDescriptions.Length);
            Assert.Equal("audio", again.MediaDescriptions[0].Media.MediaType);
            Assert.Equal("opus", again.MediaDescriptions[0].GetRtpMapAttribute(111).FormatName);
            Assert.Equal("video", again.MediaDescriptions[1].Media.MediaType);
            Assert.Equal("VP8", again.MediaDescriptions[1].GetRtpMapAttribute(96).FormatName);
            Assert.Equal("application", again.MediaDescriptions[2].Media.MediaType);
            Assert.Equal(5000, again.MediaDescriptions[2].SctpPortAttribute.Port);
            // Printing is stable after one round trip. The test does not require the text to equal
            // Offer exactly.
            Assert.Equal(text, again.ToString());
            foreach (var line in new[] { "a=rtpmap:111 opus/48000/2", "a=fmtp:111 minptime=10;useinbandfec=1", "a=rtcp-fb:96 nack pli",
                "a=ice-ufrag:abcd", "a=candidate:1 1 udp 2122260223 127.0.0.1 50000 typ host", "a=sctp-port:5000", "m=application 9 UDP/DTLS/SCTP webrtc-datachannel" })
            {
                // Each line must appear verbatim, so fmtp, rtcp-fb, candidate, ice-ufrag and
                // sctp-port survive parsing and printing.
                Assert.Contains(line + "\r\n", text);
            }
        }

        [Fact]
        public void MsidSemanticWithTokenOnlyRoundTrips()
        {
            // No space after the colon here, unlike "msid-semantic: WMS" in Offer. The token-only
            // form must print back exactly as given.
            var attribute = VALMEBEX.IceLink.Sdp.Attribute.Parse("a=msid-semantic:WMS");

            Assert.Equal("a=msid-semantic:WMS", attribute.ToString());
        }

        private static VALMEBEX.IceLink.Stun.Message CreateRequest(byte[] key)
        {
            var request = new VALMEBEX.IceLink.Stun.BindingRequest();
            request.SetUsername(new VALMEBEX.IceLink.Stun.UsernameAttribute("remote:local"));
            request.SetPriority(new VALMEBEX.IceLink.Stun.Ice.PriorityAttribute(1853824767));
            request.SetMessageIntegrity(new VALMEBEX.IceLink.Stun.MessageIntegrityAttribute(key));
            request.SetFingerprint(new VALMEBEX.IceLink.Stun.FingerprintAttribute());
            return request;
        }

        [Fact]
        public void StunMessageWithIntegrityAndFingerprintDecodesAndChecksKey()
        {
            // The key bytes are used as the integrity key directly, with no password-to-key step.
            var key = Encoding.UTF8.GetBytes("abcdefghijklmnopqrstuvwx");
            var request = CreateRequest(key);
            // The buffer is sized exactly by GetLength, and WriteTo fills it from offset 0.
            var buffer = DataBuffer.Allocate(request.GetLength());
            request.WriteTo(buffer);

            var read = VALMEBEX.IceLink.Stun.Message.ReadFrom(buffer);
            Assert.IsType<VALMEBEX.IceLink.Stun.BindingRequest>(read);
            // Compares the transaction ids by content, since they are separate buffers.
            Assert.True(read.TransactionId.SequenceEquals(request.TransactionId));
            Assert.Equal("remote:local", read.GetUsername().Value);
            Assert.Equal(1853824767, read.GetPriority().Priority);
            Assert.NotNull(read.GetFingerprint());
            Assert.True(read.GetMessageIntegrity().IsValid(key));
            // The wrong key has the same 24-byte length, so only its content differs.
            Assert.False(read.GetMessageIntegrity().IsValid(Encoding.UTF8.GetBytes("wrong-password-wrong-pwd")));
        }

        [Fact]
        public void StunMessageInsideALargerBufferKeepsIntegrityAndFingerprint()
        {
            // Written at offset 8 of a datagram buffer: integrity and fingerprint must cover the
            // message's own bytes only.
            var key = Encoding.UTF8.GetBytes("abcdefghijklmnopqrstuvwx");
            var request = CreateRequest(key);
            var buffer = DataBuffer.Allocate(8 + request.GetLength());
            request.WriteTo(buffer, 8);

            // Copies out only the message bytes, so this read sees the message alone at offset 0.
            var alone = DataBuffer.Wrap(buffer.Subset(8).ToArray());
            Assert.True(VALMEBEX.IceLink.Stun.Message.ReadFrom(alone).GetMessageIntegrity().IsValid(key));
            // Reading in place at offset 8 must give the same valid integrity check. This holds
            // only if the HMAC is computed from the message's own start and not from the buffer's.
            Assert.True(VALMEBEX.IceLink.Stun.Message.ReadFrom(buffer, 8).GetMessageIntegrity().IsValid(key));
        }

        [Fact]
        public void StunMessageWithBrokenFingerprintIsRefused()
        {
            var key = Encoding.UTF8.GetBytes("abcdefghijklmnopqrstuvwx");
            var request = CreateRequest(key);
            var buffer = DataBuffer.Allocate(request.GetLength());
            request.WriteTo(buffer);
            // Inverts every bit of the message's last byte. ReadFrom must then throw instead of
            // returning a message.
            buffer.Write8(buffer.Read8(buffer.Length - 1) ^ 0xFF, buffer.Length - 1);

            Assert.ThrowsAny<Exception>(() => VALMEBEX.IceLink.Stun.Message.ReadFrom(buffer));
        }

        [Fact]
        public void StunConnectionAttemptIndicationRoundTripsWithItsOwnMethod()
        {
            var indication = new VALMEBEX.IceLink.Stun.Turn.ConnectionAttemptIndication();
            var buffer = DataBuffer.Allocate(indication.GetLength());
            indication.WriteTo(buffer);

            // Reads the first 16 bits, the message type, which must be 0x001C.
            Assert.Equal(0x001C, buffer.Read16(0));
            Assert.IsType<VALMEBEX.IceLink.Stun.Turn.ConnectionAttemptIndication>(VALMEBEX.IceLink.Stun.Message.ReadFrom(buffer));
        }

        [Fact]
        public void StunError440IsAddressFamilyNotSupported()
        {
            // Creates the error for STUN code 440 with a null second argument.
            var error = (VALMEBEX.IceLink.Stun.Error)VALMEBEX.IceLink.Stun.Error.CreateStunError(440, null);

            // Code maps to the named value, while StunCode keeps the numeric 440.
            Assert.Equal(ErrorCode.StunAddressFamilyNotSupported, error.Code);
            Assert.Equal(440, error.StunCode);
        }
    }
}
