/*
 * Tests SRTP and SRTCP protection with AES counter mode and HMAC-SHA1 through a pair of contexts
 * whose keys are crossed, so that whatever the first protects the second can unprotect. The
 * helpers build fixed keys, salts, payloads, one RTP header and a small receiver report. Each test
 * protects with one context and checks what the other returns. They cover the null-cipher profile,
 * RTCP parsing of trailing bytes, refusal of altered packets, and that failed packets leave the
 * receiver's rollover state where it was.
 */
using System;
using VALMEBEX.IceLink;
using Xunit;

namespace VALMEBEX.Tests.OtherVersion
{
    /// <summary>
    /// The other version's SRTP/SRTCP (Srtp.Context with AES counter mode and HMAC-SHA1).
    /// </summary>
    public class OtherSrtpTests
    {
        /// <summary>
        /// Fills a buffer with seed + 7i, truncated to a byte, so different seeds give different
        /// keys and salts; for seed 9 the bytes run 9, 16, 23 and so on, wrapping past 255.
        /// </summary>
        private static DataBuffer Bytes(int length, int seed)
        {
            var bytes = new byte[length];
            for (int i = 0; i < length; i++)
            {
                bytes[i] = (byte)(seed + i * 7);
            }
            return DataBuffer.Wrap(bytes);
        }

        /// <summary>
        /// The 16-byte keys and 14-byte salts match AES-128 and the 112-bit SRTP master salt; the
        /// second context gets the same two key and salt pairs in swapped positions, so each side
        /// decrypts what the other encrypts.
        /// </summary>
        private static VALMEBEX.IceLink.Srtp.Context[] CreatePair()
        {
            string profile = VALMEBEX.IceLink.Srtp.ProtectionProfile.Aes128CmHmacSha180ProtectionProfileString;
            DataBuffer keyA = Bytes(16, 1), saltA = Bytes(14, 2), keyB = Bytes(16, 3), saltB = Bytes(14, 4);
            return new[]
            {
                new VALMEBEX.IceLink.Srtp.Context(profile, keyA, saltA, keyB, saltB),
                new VALMEBEX.IceLink.Srtp.Context(profile, keyB, saltB, keyA, saltA),
            };
        }

        private static RtpPacketHeader Header(int sequenceNumber)
        {
            // The SSRC equals the one in ReceiverReport's bytes; 96 is a dynamic payload type.
            return new RtpPacketHeader { PayloadType = 96, SequenceNumber = sequenceNumber, Timestamp = 90000, SynchronizationSource = 0x11223344 };
        }

        private static VALMEBEX.IceLink.Rtcp.Packet ReceiverReport()
        {
            // RR: V=2, RC=0, PT=201, length 1 word after the header, SSRC; plus a 4-byte body word
            // so that there is something to encrypt.
            var buffer = DataBuffer.Wrap(new byte[] { 0x80, 201, 0x00, 0x02, 0x11, 0x22, 0x33, 0x44, 0xde, 0xad, 0xbe, 0xef });
            return new VALMEBEX.IceLink.Rtcp.Packet(buffer);
        }

        [Fact]
        public void SrtpProtectsAndUnprotectsRtpAndRtcp()
        {
            var pair = CreatePair();
            var payload = Bytes(40, 9);

            var protectedRtp = pair[0].EncryptRtp(Header(1), payload);
            // 12-byte RTP header, 40 bytes of payload, then the 10-byte (80-bit) HMAC-SHA1
            // authentication tag.
            Assert.Equal(12 + 40 + 10, protectedRtp.Length);
            // The payload area differing from the plain payload shows it was encrypted, not only
            // authenticated.
            Assert.False(protectedRtp.Subset(12, 40).SequenceEquals(payload));
            var unprotected = pair[1].DecryptRtp(protectedRtp);
            Assert.Equal(1, unprotected.Header.SequenceNumber);
            Assert.Equal(0x11223344, unprotected.Header.SynchronizationSource);
            Assert.True(unprotected.Payload.SequenceEquals(payload));

            var report = ReceiverReport();
            var plain = report.Buffer.ToArray();
            var protectedRtcp = pair[0].EncryptRtcp(new[] { report });
            // 12-byte report, the 4-byte SRTCP word holding the encryption flag and index, then
            // the 10-byte tag.
            Assert.Equal(12 + 4 + 10, protectedRtcp.Length);
            var packets = pair[1].DecryptRtcp(protectedRtcp);
            Assert.Single(packets);
            Assert.Equal(201, packets[0].PayloadType);
            Assert.Equal(plain, packets[0].Buffer.ToArray());
        }

        [Fact]
        public void RtcpParseRefusesBytesAfterTheLastCompletePacket()
        {
            // A receiver report followed by two bytes that cannot start another packet.
            var buffer = DataBuffer.Wrap(new byte[] { 0x80, 201, 0x00, 0x01, 0x11, 0x22, 0x33, 0x44, 0xab, 0xcd });
            // The length field 1 gives (1 + 1) * 4 = 8 bytes for the report, which leaves 2 of the
            // 10 bytes: too few for another 4-byte RTCP header, so Parse returns null rather than
            // the one packet.
            Assert.Null(VALMEBEX.IceLink.Rtcp.Packet.Parse(buffer));
        }

        [Fact]
        public void SrtpNullCipherProtectsAndUnprotectsRtp()
        {
            string profile = VALMEBEX.IceLink.Srtp.ProtectionProfile.NullHmacSha180ProtectionProfileString;
            DataBuffer keyA = Bytes(16, 1), saltA = Bytes(14, 2), keyB = Bytes(16, 3), saltB = Bytes(14, 4);
            var sender = new VALMEBEX.IceLink.Srtp.Context(profile, keyA, saltA, keyB, saltB);
            var receiver = new VALMEBEX.IceLink.Srtp.Context(profile, keyB, saltB, keyA, saltA);
            var payload = Bytes(40, 9);

            var protectedRtp = sender.EncryptRtp(Header(1), payload);
            // The null cipher leaves the payload at bytes 12 to 51 as it was; the tag is still
            // added and checked on the way back.
            Assert.True(protectedRtp.Subset(12, 40).SequenceEquals(payload));
            var unprotected = receiver.DecryptRtp(protectedRtp);
            Assert.NotNull(unprotected);
            Assert.True(unprotected.Payload.SequenceEquals(payload));
        }

        [Fact]
        public void SrtpFailedPacketsDoNotMoveTheRolloverState()
        {
            var pair = CreatePair();
            // Sets the receiver's highest sequence number to 40000 with one good packet.
            Assert.NotNull(pair[1].DecryptRtp(pair[0].EncryptRtp(Header(40000), Bytes(40, 9))));

            // Corrupt packets (their sequence number changed, so the tag fails) far from 40000.
            foreach (var sequenceNumber in new[] { 10, 20000 })
            {
                var corrupt = DataBuffer.Wrap(pair[0].EncryptRtp(Header(40001), Bytes(40, 9)).ToArray());
                // Overwrites the RTP sequence number at offset 2 after the tag was computed, so
                // authentication fails. Under RFC 3711's index guessing, 10 lies more than 32768
                // below 40000 and reads as a rollover while 20000 does not; had the guess for 10
                // been kept, packet 40002 would be checked with a wrong index.
                corrupt.Write16(sequenceNumber, 2);
                Assert.Null(pair[1].DecryptRtp(corrupt));
            }

            var next = pair[1].DecryptRtp(pair[0].EncryptRtp(Header(40002), Bytes(40, 9)));
            Assert.NotNull(next);
            Assert.Equal(40002, next.Header.SequenceNumber);
        }

        [Fact]
        public void SrtpRefusesTamperedPackets()
        {
            var pair = CreatePair();
            var protectedRtp = pair[0].EncryptRtp(Header(2), Bytes(40, 9));
            // Flips one bit at byte 20, inside the encrypted payload, which only the
            // authentication tag can catch.
            protectedRtp.Write8(protectedRtp.Read8(20) ^ 0x01, 20);
            Assert.Null(pair[1].DecryptRtp(protectedRtp));

            var protectedRtcp = pair[0].EncryptRtcp(new[] { ReceiverReport() });
            // Byte 9 lies in the report's encrypted body word, after the 8 bytes of header and
            // SSRC.
            protectedRtcp.Write8(protectedRtcp.Read8(9) ^ 0x01, 9);
            Assert.Null(pair[1].DecryptRtcp(protectedRtcp));
        }
    }
}
