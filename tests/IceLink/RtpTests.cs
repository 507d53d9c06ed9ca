/*
 * Checks RTP and RTCP packets. RTP packets round-trip at field limits, and parsing strips the
 * header extension and padding and rejects other versions. Sequence deltas are checked across the
 * 16-bit wrap. A compound SR, SDES and BYE packet round-trips, and generic NACK and PLI feedback
 * parse back to their own types.
 */
using System;
using VALMEBEX.IceLink;
using Xunit;

namespace VALMEBEX.Tests.IceLink
{
    public class RtpCodecTests
    {
        [Fact]
        public void RtpPacketRoundTrips()
        {
            var packet = new RTPPacket(new byte[] { 1, 2, 3, 4, 5 })
            {
                // Sequence number, timestamp and source values sit at or near the top of their 16-
                // and 32-bit unsigned fields, to catch sign errors.
                Marker = true,
                PayloadType = 111,
                SequenceNumber = 65535,
                Timestamp = 4294967295L,
                SynchronizationSource = 3735928559L,
                ContributingSources = new long[] { 7, 8 }
            };

            byte[] bytes = packet.GetBytes();
            RTPPacket parsed = RTPPacket.ParseBytes(bytes);

            // Two contributing sources add 4 bytes each, so 8, plus the 5 payload bytes.
            Assert.Equal(RTPPacket.HeaderLength + 8 + 5, bytes.Length);
            Assert.True(parsed.Marker);
            Assert.Equal((byte)111, parsed.PayloadType);
            Assert.Equal(65535, parsed.SequenceNumber);
            Assert.Equal(4294967295L, parsed.Timestamp);
            Assert.Equal(3735928559L, parsed.SynchronizationSource);
            Assert.Equal(new long[] { 7, 8 }, parsed.ContributingSources);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, parsed.Payload);
        }

        [Fact]
        public void RtpParseSkipsExtensionAndPaddingAndRejectsOtherVersions()
        {
            byte[] bytes = new byte[]
            {
                0xB0, 0x60, 0x00, 0x01, 0, 0, 0, 9, 0, 0, 0, 5, // V=2, padding, extension, PT 96
                0xBE, 0xDE, 0x00, 0x01, 0x10, 0xAA, 0x00, 0x00, // one-word header extension
                0x42, 0x43, 0x00, 0x02                          // payload, then 2 bytes of padding
            };

            // After the 12-byte header, the extension's length field (1 word) gives 4+4 = 8 bytes.
            // The payload starts at 20, and its last byte, 2, marks the final two bytes as
            // padding, leaving 0x42 0x43.
            RTPPacket parsed = RTPPacket.ParseBytes(bytes);

            Assert.Equal((byte)96, parsed.PayloadType);
            Assert.Equal(new byte[] { 0x42, 0x43 }, parsed.Payload);
            // HeaderExtension keeps the whole 8 bytes, including the profile and length words.
            Assert.Equal(BitAssistant.SubArray(bytes, 12, 8), parsed.HeaderExtension);
            // 0x40 puts version 1 in the top two bits, and parsing then returns null rather than
            // throwing.
            bytes[0] = 0x40;
            Assert.Null(RTPPacket.ParseBytes(bytes));
        }

        [Fact]
        public void SequenceNumberDeltaTakesTheNearerDirectionAroundTheWrap()
        {
            // From 65534 to 2 is 4 forward through the wrap (65535, 0, 1, 2) against 65532
            // backward, so 4 is chosen; reversed, it is -4.
            Assert.Equal(4, RTPPacket.GetSequenceNumberDelta(2, 65534));
            Assert.Equal(-4, RTPPacket.GetSequenceNumberDelta(65534, 2));
        }

        [Fact]
        public void CompoundReportWithSdesAndByeRoundTrips()
        {
            var sr = new RTCPSrPacket()
            {
                SynchronizationSource = 1111,
                NTPTimestamp = 0x0102030405060708L,
                RTPTimestamp = 90000,
                PacketCount = 10,
                OctetCount = 1000,
                ReportBlock = new RTCPReportBlock()
                {
                    SynchronizationSource = 2222,
                    FractionLost = 64,
                    CumulativeNumberOfPacketsLost = 3,
                    ExtendedHighestSequenceNumberReceived = 70000,
                    InterarrivalJitter = 12,
                    LastSenderReportTimestamp = 0x03040506L,
                    DelaySinceLastSenderReport = 65536
                }
            };
            var sdes = new RTCPSdesPacket()
            {
                SourceDescriptionChunks = new[]
                {
                    new RTCPSourceDescriptionChunk() { SynchronizationSource = 1111, SourceDescriptionItems = new[] { new RTCPSourceDescriptionItem() { Type = 1, Text = "peer-cname" } } }
                }
            };
            var bye = new RTCPByePacket(new long[] { 1111 }) { ReasonForLeaving = "done" };

            // The three packets are joined into one compound packet, each padded to 32-bit words,
            // so the length is a multiple of 4.
            byte[] bytes = RTCPPacket.GetBytes(new RTCPPacket[] { sr, sdes, bye });
            RTCPPacket[] parsed = RTCPPacket.Parse(bytes);

            Assert.Equal(0, bytes.Length % 4);
            Assert.Equal(3, parsed.Length);
            var parsedSr = Assert.IsType<RTCPSrPacket>(parsed[0]);
            Assert.Equal(0x0102030405060708L, parsedSr.NTPTimestamp);
            Assert.Equal(1000, parsedSr.OctetCount);
            // FractionLost is a fraction of 256: 64/256 = 0.25.
            Assert.Equal(0.25, parsedSr.ReportBlock.PercentLost);
            // 70000 and 65536 are past 16 bits, checking that the full 32-bit fields are kept.
            Assert.Equal(70000, parsedSr.ReportBlock.ExtendedHighestSequenceNumberReceived);
            Assert.Equal(65536, parsedSr.ReportBlock.DelaySinceLastSenderReport);
            var parsedSdes = Assert.IsType<RTCPSdesPacket>(parsed[1]);
            Assert.Equal("peer-cname", parsedSdes.SourceDescriptionChunks[0].SourceDescriptionItems[0].Text);
            var parsedBye = Assert.IsType<RTCPByePacket>(parsed[2]);
            Assert.Equal(new long[] { 1111 }, parsedBye.SynchronizationAndContributingSources);
            Assert.Equal("done", parsedBye.ReasonForLeaving);
        }

        [Fact]
        public void FeedbackPacketsAreDispatchedByTypeAndFormat()
        {
            var nack = new RTCPGenericNackPacket() { PacketSenderSynchronizationSource = 1, MediaSourceSynchronizationSource = 2 };
            var lost = new RTCPFbGenericNack() { PacketId = 100 };
            lost.SetLostPacketIdPlus(1, true);
            // SetLostPacketIdPlus(n) marks PacketId+n as lost, so 101 and 116; 16 is the last bit
            // of the 16-bit mask.
            lost.SetLostPacketIdPlus(16, true);
            nack.AddGenericNACK(lost);
            var pli = new RTCPPliPacket() { PacketSenderSynchronizationSource = 1, MediaSourceSynchronizationSource = 2 };

            RTCPPacket[] parsed = RTCPPacket.Parse(RTCPPacket.GetBytes(new RTCPPacket[] { nack, pli }));

            var parsedNack = Assert.IsType<RTCPGenericNackPacket>(parsed[0]);
            // 205 is the transport-layer feedback type and 206, below, the payload-specific one.
            Assert.Equal((byte)205, parsedNack.PayloadType);
            Assert.Equal(100, parsedNack.GenericNACKs[0].PacketId);
            Assert.True(parsedNack.GenericNACKs[0].GetLostPacketIdPlus(1));
            // Bit 2 was never set, so 102 is not reported lost.
            Assert.False(parsedNack.GenericNACKs[0].GetLostPacketIdPlus(2));
            Assert.True(parsedNack.GenericNACKs[0].GetLostPacketIdPlus(16));
            var parsedPli = Assert.IsType<RTCPPliPacket>(parsed[1]);
            Assert.Equal((byte)206, parsedPli.PayloadType);
            Assert.Equal(2, parsedPli.MediaSourceSynchronizationSource);
        }
    }
}
