using System;


using VALMEBEX;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.WebRTC;

namespace VALMEBEX.IceLink.WebRTC
{
#pragma warning disable
    /// <summary>
    /// 
    /// </summary>
    internal class FrameGenerator
    {
        private const byte kRtpMarkerBitMask = 0x80;    // RTP marker bit.

        private const int kVp8PayloadType = 120;
        private const int kRedPayloadType = 97;
        private const int kFecPayloadType = 96;

        int num_packets_;
        int seq_num_;
        int timestamp_;
        int ssrc_;

        /// <summary>
        /// Initializes a new instance of the <see cref="FrameGenerator" /> class.
        /// </summary>
        public FrameGenerator()
        {
            num_packets_ = 0;
            seq_num_ = 0;
            timestamp_ = 0;
            ssrc_ = 0;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="num_packets">Parameter descriptions are not available.</param>
        public void NewFrame(int num_packets)
        {
            num_packets_ = num_packets;
            // Each frame advances the timestamp by 3000 ticks, which is one frame at 30 fps on a
            // 90 kHz clock. All packets in a frame share this timestamp.
            timestamp_ += 3000;  // 90 kHz timestamp.
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns><see cref="Int32" />.</returns>
        public int NextSeqNum()
        {
            return ++seq_num_;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="offset">Parameter descriptions are not available.</param>
        /// <param name="length">Parameter descriptions are not available.</param>
        /// <returns><see cref="FecRtpPacket" />.</returns>
        public FecRtpPacket NextPacket(int offset, int length)
        {
            FecRtpPacket packet = new FecRtpPacket();
            int i;
            for (i = 0; i < length; i++)
            {
                // Payload bytes follow the RTP header, and byte i is (offset + i) truncated to 8
                // bits. This lets each frame's payload be told apart when recovered packets are
                // compared.
                packet.Data[i + RTPPacket.HeaderLength] = (byte)(offset + i);
            }
            packet.Length = length + RTPPacket.HeaderLength;
            BitAssistant.Set(packet.Data, 0, RTPPacket.HeaderLength, 0);
            packet.RtpHeaderLength = RTPPacket.HeaderLength;
            // The marker bit is set only on the last packet of the frame, when exactly one packet
            // remains in num_packets_.
            BuildRtpHeader(packet.Data, num_packets_ == 1, seq_num_, timestamp_, kVp8PayloadType, ssrc_);
            ++seq_num_;
            --num_packets_;
            return packet;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="packet">Parameter descriptions are not available.</param>
        /// <returns><see cref="FecRtpPacket" />.</returns>
        public FecRtpPacket BuildMediaRedPacket(FecRtpPacket packet)
        {
            int header_length = packet.RtpHeaderLength;
            FecRtpPacket red_packet = new FecRtpPacket();
            // The copy is one byte longer to make room for the RED header byte inserted after the
            // RTP header.
            red_packet.Length = packet.Length + 1; // 1 byte RED header.

            BitAssistant.Set(red_packet.Data, 0, red_packet.Length, 0);
            BitAssistant.Copy(packet.Data, 0, red_packet.Data, 0, header_length);
            // The media payload type is read before SetRedHeader overwrites byte 1 with the RED
            // type, and is then written into the RED header.
            SetRedHeader(red_packet, red_packet.Data[1] & 0x7F, header_length);
            BitAssistant.Copy(packet.Data, header_length, red_packet.Data, header_length + 1,
                        packet.Length - header_length);
            return red_packet;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="packet">Parameter descriptions are not available.</param>
        /// <returns><see cref="FecRtpPacket" />.</returns>
        public FecRtpPacket BuildFecRedPacket(FecRawPacket packet)
        {
            // The count is raised first so that NextPacket does not use up the frame's remaining
            // packet count. The FEC packet takes the next sequence number.
            ++num_packets_;
            FecRtpPacket red_packet = NextPacket(0, packet.Length + 1); // 1 byte RED header.
            red_packet.Data[1] &= 0x7F;  // Marker bit is not set for FEC packets.
            var header_length = red_packet.RtpHeaderLength;
            SetRedHeader(red_packet, kFecPayloadType, header_length);
            BitAssistant.Copy(packet.Data, 0, red_packet.Data, header_length + 1, packet.Length);
            // NextPacket set Length to include an extra header-sized tail, so Length is set again
            // to header, RED byte and FEC payload.
            red_packet.Length = header_length + 1 + packet.Length;
            return red_packet;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="red_packet">Parameter descriptions are not available.</param>
        /// <param name="payload_type"/>
        /// <param name="header_length"/>
        public void SetRedHeader(FecRawPacket red_packet, int payload_type, int header_length)
        {
            // Replace pltype.
            red_packet.Data[1] &= 0x80;             // Reset.
            // Adding works only because the low 7 bits were just cleared, which keeps the marker
            // bit intact.
            red_packet.Data[1] += kRedPayloadType;  // Replace with RED payload type.

            // Add RED header
            // f-bit always 0
            red_packet.Data[header_length] = (byte)payload_type;
        }

        // MediaPacket generators.
        private static void BuildRtpHeader(byte[] data,
                                           bool markerBit,
                                           int sequenceNumber,
                                           long timestamp,
                                           byte payloadType,
                                           long ssrc)
        {
            data[0] = 0x80;  // Version 2.
            data[1] = payloadType;
            // The marker bit is OR-ed over the payload type, so payloadType must stay below 128.
            data[1] |= (markerBit ? kRtpMarkerBitMask : (byte)0);

            NetworkBuffer.WriteData16(sequenceNumber, data, 2);
            NetworkBuffer.WriteData32(timestamp, data, 4);
            NetworkBuffer.WriteData32(ssrc, data, 8);
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="data">Parameter descriptions are not available.</param>
        /// <returns><see cref="Boolean" />.</returns>
        public static bool GetRtpMarkerBit(byte[] data)
        {
            return ((data[1] & kRtpMarkerBitMask) == kRtpMarkerBitMask);
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="data">Parameter descriptions are not available.</param>
        /// <returns><see cref="Int32" />.</returns>
        public static int GetRtpPayloadType(byte[] data)
        {
            return (data[1] & 0x7F);
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="data">Parameter descriptions are not available.</param>
        /// <returns><see cref="Int32" />.</returns>
        public static int GetRtpSequenceNumber(byte[] data)
        {
            return NetworkBuffer.ReadData16(data, 2);
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="data">Parameter descriptions are not available.</param>
        /// <returns><see cref="Int64" />.</returns>
        public static long GetRtpTimestamp(byte[] data)
        {
            return NetworkBuffer.ReadData32(data, 4);
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="data">Parameter descriptions are not available.</param>
        /// <returns><see cref="Int64" />.</returns>
        public static long GetRtpSsrc(byte[] data)
        {
            return NetworkBuffer.ReadData32(data, 8);
        }
    }
#pragma warning restore
}
