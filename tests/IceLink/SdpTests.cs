/*
 * Parses SDP text into typed attribute objects and serializes it back, then checks the objects the
 * parser builds. The main test parses a three-section offer (audio, video and data) and requires
 * ToString to reproduce it exactly. It then picks attributes out by index, so their order within
 * each section is part of what is tested. Further tests cover the static payload-type table,
 * crypto key and salt handling, and the z= time zone line.
 */
using System;
using VALMEBEX.IceLink;
using Xunit;

namespace VALMEBEX.Tests.IceLink
{
    public class SdpCodecTests
    {
        /// <summary>
        /// Every line ends in CRLF, the last one included, because the round-trip assertion
        /// compares the whole string. Reordering or adding lines here shifts the MediaAttributes
        /// indices used below.
        /// </summary>
        private const string Offer =
            "v=0\r\n" +
            "o=- 1234567890 2 IN IP4 127.0.0.1\r\n" +
            "s=IceLink\r\n" +
            "t=0 0\r\n" +
            "a=fingerprint:sha-256 AB:CD:EF:01:23:45:67:89:AB:CD:EF:01:23:45:67:89:AB:CD:EF:01:23:45:67:89:AB:CD:EF:01:23:45:67:89\r\n" +
            "m=audio 50000 RTP/SAVPF 111 0\r\n" +
            "c=IN IP4 127.0.0.1\r\n" +
            "a=rtcp:50001 IN IP4 127.0.0.1\r\n" +
            "a=ice-ufrag:abcd1234\r\n" +
            "a=ice-pwd:0123456789abcdef01234567\r\n" +
            "a=sendrecv\r\n" +
            "a=rtcp-mux\r\n" +
            "a=setup:actpass\r\n" +
            "a=rtpmap:111 opus/48000/2\r\n" +
            "a=ssrc:3735928559 cname:peer\r\n" +
            "a=candidate:1 1 udp 2130706431 127.0.0.1 50000 typ host\r\n" +
            "a=candidate:2 1 udp 1694498815 127.0.0.2 50002 typ srflx raddr 127.0.0.1 rport 50000\r\n" +
            "m=video 50004 RTP/SAVPF 100\r\n" +
            "c=IN IP4 127.0.0.1\r\n" +
            "a=rtpmap:100 VP8/90000\r\n" +
            "a=rtcp-fb:100 nack pli\r\n" +
            "a=fmtp:100 max-fs=12288\r\n" +
            "a=extmap:1 urn:ietf:params:rtp-hdrext:toffset\r\n" +
            "m=application 9 DTLS/SCTP 5000\r\n" +
            "c=IN IP4 0.0.0.0\r\n" +
            "a=sctpmap:5000 webrtc-datachannel 1024\r\n";

        [Fact]
        public void OfferWithAudioVideoAndDataRoundTrips()
        {
            SDPMessage message = SDPMessage.Parse(Offer);

            // Exact equality means serialization must keep the input's attribute order and spacing
            // and its trailing CRLF.
            Assert.Equal(Offer, message.ToString());
            Assert.Equal(3, message.MediaDescriptions.Length);
            // Session-level a= lines that come before the first m= line land in SessionAttributes,
            // not in a media section.
            Assert.IsType<SDPFingerprintAttribute>(message.SessionAttributes[0]);
            Assert.Equal("sha-256", ((SDPFingerprintAttribute)message.SessionAttributes[0]).HashFunction);

            SDPMediaDescription audio = message.MediaDescriptions[0];
            Assert.IsType<SDPRtpAvpMedia>(audio.Media);
            // The RTP/SAVPF profile from the m= line maps to RtpMode.Extended.
            Assert.Equal(RtpMode.Extended, SDPRtpAvpMedia.ToRtpMode(audio.Media.TransportProtocol));
            // The c= line is not counted. Index 0 is a=rtcp and ice-ufrag, ice-pwd, sendrecv,
            // rtcp-mux and setup take 1 to 5, which puts rtpmap at 6, ssrc at 7 and the two
            // candidates at 8 and 9.
            var rtcp = Assert.IsType<SDPRtcpAttribute>(audio.MediaAttributes[0]);
            Assert.Equal(50001, rtcp.Port);
            var rtpMap = Assert.IsType<SDPRtpMapAttribute>(audio.MediaAttributes[6]);
            Assert.Equal("opus", rtpMap.EncodingName);
            Assert.Equal(48000L, rtpMap.ClockRate);
            Assert.Equal("2", rtpMap.EncodingParameters);
            var ssrc = Assert.IsType<SDPSsrcAttribute>(audio.MediaAttributes[7]);
            // 3735928559 is above int's maximum of 2147483647, so the SSRC must be held in a long.
            Assert.Equal(3735928559L, ssrc.SynchronizationSource);
            Assert.Equal("cname", ssrc.AttributeName);
            var srflx = Assert.IsType<SDPCandidateAttribute>(audio.MediaAttributes[9]);
            Assert.Equal(SDPCandidateType.ServerReflexive, srflx.CandidateType);
            Assert.Equal(1694498815L, srflx.Priority);
            Assert.Equal("127.0.0.1", srflx.RelatedAddress);
            Assert.Equal(50000, srflx.RelatedPort);

            SDPMediaDescription video = message.MediaDescriptions[1];
            Assert.IsType<SDPRtcpFeedbackAttribute>(video.MediaAttributes[1]);
            Assert.IsType<SDPFormatParametersAttribute>(video.MediaAttributes[2]);
            // extmap at index 3 has no dedicated type, so it must still parse, and round-trip, as
            // an unknown attribute.
            Assert.IsType<SDPUnknownAttribute>(video.MediaAttributes[3]);

            SDPMediaDescription data = message.MediaDescriptions[2];
            Assert.Equal(SDPMediaType.Application, data.Media.MediaType);
            Assert.Equal(5000, Assert.IsType<SDPSctpMapAttribute>(data.MediaAttributes[0]).Port);
        }

        [Fact]
        public void StaticPayloadTypeResolvesWithoutRtpMap()
        {
            // Payload type 0 is static in the RTP audio/video profile, so its encoding is known
            // without an a=rtpmap line. 96 begins the dynamic range and has no registered entry,
            // so null comes back.
            SDPRtpMapAttribute pcmu = SDPRtpMapAttribute.FromRegisteredPayloadType(0);

            Assert.Equal("PCMU", pcmu.EncodingName);
            Assert.Equal(8000L, pcmu.ClockRate);
            Assert.Null(SDPRtpMapAttribute.FromRegisteredPayloadType(96));
        }

        [Fact]
        public void NullCryptoSuiteKeyAndSaltParseBack()
        {
            // A stream with EncryptionMode.NullStrong offers this suite; the remote agent reads its key and salt.
            byte[] key = new byte[16], salt = new byte[14];
            // One non-zero byte at each end of the 16-byte key and the 14-byte salt lets the
            // comparison catch a value that is shifted or truncated.
            key[0] = 1; salt[13] = 2;
            var crypto = new SDPCryptoAttribute(1, SDPCryptoSuite.NULLHMACSHA180).SetKeySalt(key, salt);

            var parsed = Assert.IsType<SDPCryptoAttribute>(SDPAttribute.Parse(crypto.ToString()));

            Assert.Equal(key, parsed.GetKey());
            Assert.Equal(salt, parsed.GetSalt());
        }

        [Fact]
        public void CryptoKeyWithLifetimeAndMkiParses()
        {
            // RFC 4568 inline key: key||salt, then lifetime and MKI:length.
            byte[] keySalt = new byte[30];
            // The inline value is 30 bytes, a 16-byte key followed by a 14-byte salt. Byte 0
            // becomes key byte 0, and byte 29 becomes salt byte 13 (29 - 16).
            keySalt[0] = 7; keySalt[29] = 9;
            string value = "1 AES_CM_128_HMAC_SHA1_80 inline:" + Convert.ToBase64String(keySalt) + "|2^20|1:4";

            var parsed = Assert.IsType<SDPCryptoAttribute>(SDPAttribute.Parse("a=crypto:" + value));

            // The serialized value after the a=crypto: prefix must equal the input, so the
            // lifetime and the MKI survive parsing.
            Assert.Equal(value, parsed.ToString().Substring("a=crypto:".Length));
            Assert.Equal(7, parsed.GetKey()[0]);
            Assert.Equal(9, parsed.GetSalt()[13]);
        }

        [Fact]
        public void TimeZoneAdjustmentsRoundTrip()
        {
            var zones = new SDPTimeZones(new[] { new SDPTimeZone(2882844526, TimeSpan.FromHours(-1)), new SDPTimeZone(2898848070, TimeSpan.Zero) });

            string line = zones.ToString();
            SDPTimeZone[] parsed = SDPTimeZones.Parse(line).TimeZones;

            // Offsets are written in seconds, each after the time it applies from: -1 hour becomes
            // -3600 and zero becomes 0. Both times exceed 2147483647.
            Assert.Equal("z=2882844526 -3600 2898848070 0", line);
            Assert.Equal(2, parsed.Length);
            Assert.Equal(2898848070, parsed[1].AdjustmentTime);
        }
    }
}
