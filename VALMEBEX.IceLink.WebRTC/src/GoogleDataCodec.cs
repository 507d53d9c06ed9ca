/*
 * Data-channel codec for text: Encode turns a frame's string into UTF-8 bytes, its own
 * GoogleDataPadep turns those bytes into RTP packets and back, and Decode rebuilds a buffer
 * carrying the packet's synchronization source.
 */
using System;
using System.Text;

namespace VALMEBEX.IceLink.WebRTC
{
	public class GoogleDataCodec : DataChannelCodec
	{
		GoogleDataPadep Padep;

		public GoogleDataCodec()
		{
			Padep = new GoogleDataPadep();
		}

		public override Byte[] Encode(DataChannelBuffer frame)
		{
			return Encoding.UTF8.GetBytes(frame.Data);
		}

		public override DataChannelBuffer Decode(Byte[] encodedFrame, RTPPacket packet)
		{
			var data = Encoding.UTF8.GetString(encodedFrame, 0, encodedFrame.Length);
			return new DataChannelBuffer(data, packet.SynchronizationSource);

		}

		public override RTPPacket[] Packetize(Byte[] encodedFrame, DataChannelBuffer frame)
		{
			var rtpPackets = Padep.Packetize(encodedFrame, ClockRate);
			// Each packet takes the frame's synchronization source, which Decode on the receiving
			// side copies back into the buffer.
			foreach (var rtpPacket in rtpPackets)
			{
				rtpPacket.SynchronizationSource = frame.SynchronizationSource;
			}
			return rtpPackets;
		}

		public override Byte[] Depacketize(RTPPacket packet)
		{
			return Padep.Depacketize(packet);
		}

		public override void ProcessRTCP(RTCPPacket[] packets)
		{
		}

		public override Int32 GetExtraByteCount()
		{
			return 5;
		}

		public override void Destroy()
		{
		}
	}
}
