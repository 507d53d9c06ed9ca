using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Wraps outgoing RTP media packets in RED (RFC 2198) and builds ULP FEC (RFC 5109) over each
	/// group of frames, to be sent in RED packets after the media.
	/// </summary>
	internal class FecProducer
	{
		private FecContext Context;
		private List<FecRawPacket> MediaPackets = new List<FecRawPacket>();
		private List<FecRawPacket> FecPackets = new List<FecRawPacket>();
		private FecRawPacket LastMediaPacket;
		private FecProtectionParameters Parameters = new FecProtectionParameters();
		private int NumFirstPartition;
		private int NumFrames;

		public FecProducer(FecContext context)
		{
			Context = context;
		}

		/// <summary>
		/// Sets how the next groups are protected.
		/// </summary>
		/// <param name="parameters">The protection parameters.</param>
		/// <param name="numFirstPartition">The number of leading packets that matter most.</param>
		public void SetFecParameters(FecProtectionParameters parameters, int numFirstPartition)
		{
			Parameters = parameters;
			NumFirstPartition = numFirstPartition;
		}

		/// <summary>
		/// Wraps an RTP packet in a single-block RED packet.
		/// </summary>
		/// <param name="data">The RTP packet.</param>
		/// <param name="payloadLength">The RTP payload length.</param>
		/// <param name="rtpHeaderLength">The RTP header length.</param>
		/// <param name="redPayloadType">The RED payload type.</param>
		public FecRedPacket BuildRedPacket(byte[] data, int payloadLength, int rtpHeaderLength, int redPayloadType)
		{
			FecRedPacket redPacket = new FecRedPacket(rtpHeaderLength + FecRedPacket.REDForFECHeaderLength + payloadLength);
			redPacket.CreateHeader(data, rtpHeaderLength, redPayloadType, data[1] & 0x7F);
			redPacket.AssignPayload(data, rtpHeaderLength, payloadLength);
			return redPacket;
		}

		/// <summary>
		/// Adds a media packet to the current group; when the group is full (the marker bit ends
		/// the last frame, or 48 packets) its FEC packets are built.
		/// </summary>
		/// <returns>False if the FEC packets could not be built.</returns>
		public bool AddRtpPacketAndGenerateFec(byte[] data, int payloadLength, int rtpHeaderLength)
		{
			FecRawPacket packet = new FecRawPacket();
			BitAssistant.Copy(data, 0, packet.Data, 0, rtpHeaderLength + payloadLength);
			packet.Length = rtpHeaderLength + payloadLength;
			MediaPackets.Add(packet);
			if ((data[1] & 0x80) != 0)
			{
				NumFrames++;
			}
			if (NumFrames >= Parameters.MaxFecFrames || MediaPackets.Count == FecContext.MaxMediaPackets)
			{
				LastMediaPacket = packet;
				bool generated = Context.Generate(MediaPackets, Parameters.FecRate, NumFirstPartition, false, Parameters.FecMaskType, FecPackets);
				MediaPackets.Clear();
				NumFrames = 0;
				return generated;
			}
			return true;
		}

		/// <summary>
		/// Gets whether FEC packets are waiting to be sent.
		/// </summary>
		public bool FecAvailable
		{
			get { return FecPackets.Count > 0; }
		}

		/// <summary>
		/// Takes the next FEC packet, wrapped in a RED packet with the last media packet's
		/// timestamp and SSRC, the given sequence number and no marker.
		/// </summary>
		public FecRedPacket GetFecPacket(int redPayloadType, int fecPayloadType, int sequenceNumber, int rtpHeaderLength)
		{
			FecRawPacket fec = FecPackets[0];
			FecPackets.RemoveAt(0);
			FecRedPacket redPacket = new FecRedPacket(rtpHeaderLength + FecRedPacket.REDForFECHeaderLength + fec.Length);
			redPacket.CreateHeader(LastMediaPacket.Data, rtpHeaderLength, redPayloadType, fecPayloadType);
			redPacket.SetSequenceNumber(sequenceNumber);
			redPacket.ClearMarkerBit();
			redPacket.AssignPayload(fec.Data, 0, fec.Length);
			return redPacket;
		}
	}
}
