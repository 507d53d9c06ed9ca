using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Base class of RTCP packets: a 4-byte header (version, padding, a 5-bit count or subtype,
	/// the packet type and the length in 32-bit words minus one) and a payload.
	/// </summary>
	/// <remarks>
	/// See <a href="https://tools.ietf.org/html/rfc3550#section-6.4">RFC 3550 Section 6.4</a> for more information.
	/// </remarks>
	public abstract class RTCPPacket
	{
		/// <summary>
		/// Fills FirstByte and Payload from the packet's fields.
		/// </summary>
		protected internal abstract void Serialize();

		/// <summary>
		/// Fills the packet's fields from FirstByte and Payload.
		/// </summary>
		protected internal abstract void Deserialize();

		/// <summary>
		/// Gets or sets the 5 bits after the version and padding bits (report count, source count,
		/// subtype or feedback message type).
		/// </summary>
		protected internal byte FirstByte
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the payload (everything after the 4-byte header, without padding).
		/// </summary>
		protected internal byte[] Payload
		{
			get;
			set;
		}

		private byte _PayloadType;
		/// <summary>
		/// Gets the packet type (200 SR, 201 RR, 202 SDES, 203 BYE, 204 APP, 205 RTPFB, 206 PSFB).
		/// </summary>
		public byte PayloadType
		{
			get
			{
				if (this is RTCPSrPacket) { return 200; }
				if (this is RTCPRrPacket) { return 201; }
				if (this is RTCPSdesPacket) { return 202; }
				if (this is RTCPByePacket) { return 203; }
				if (this is RTCPAppPacket) { return 204; }
				if (this is RTCPGenericNackPacket) { return 205; }
				if (this is RTCPPsPacket) { return 206; }
				// Unknown packets keep the type they were parsed with.
				return _PayloadType;
			}
		}

		/// <summary>
		/// Gets the bytes of this packet.
		/// </summary>
		/// <returns>The bytes.</returns>
		public byte[] GetBytes()
		{
			Serialize();
			byte[] payload = Payload ?? new byte[0];
			// The length is counted in 32-bit words, so a payload that does not end on a word
			// boundary is padded (RFC 3550: the last padding byte holds the padding count).
			int paddingLength = (4 - (payload.Length % 4)) % 4;
			ByteCollection bytes = new ByteCollection();
			bytes.Add((byte)(0x80 | (paddingLength > 0 ? 0x20 : 0x00) | (FirstByte & 0x1F)));
			bytes.Add(PayloadType);
			bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork((payload.Length + paddingLength) / 4));
			bytes.AddRange(payload);
			for (int i = 1; i <= paddingLength; i++)
			{
				bytes.Add((byte)(i == paddingLength ? paddingLength : 0));
			}
			return bytes.ToArray();
		}

		/// <summary>
		/// Gets the bytes of a compound packet.
		/// </summary>
		/// <param name="packets">The packets.</param>
		/// <returns>The bytes.</returns>
		public static byte[] GetBytes(RTCPPacket[] packets)
		{
			ByteCollection bytes = new ByteCollection();
			foreach (RTCPPacket packet in packets)
			{
				bytes.AddRange(packet.GetBytes());
			}
			return bytes.ToArray();
		}

		/// <summary>
		/// Parses a compound packet. Parsing stops at the first bytes that are not a complete
		/// version 2 packet.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <returns>The packets.</returns>
		public static RTCPPacket[] Parse(byte[] bytes)
		{
			List<RTCPPacket> packets = new List<RTCPPacket>();
			int offset = 0;
			while (bytes != null && offset + 4 <= bytes.Length && (bytes[offset] >> 6) == 2)
			{
				int length = (BitAssistant.ToIntegerFromShortNetwork(bytes, offset + 2) + 1) * 4;
				if (offset + length > bytes.Length)
				{
					break;
				}

				bool padding = (bytes[offset] & 0x20) != 0;
				byte firstByte = (byte)(bytes[offset] & 0x1F);
				byte payloadType = bytes[offset + 1];
				int payloadLength = length - 4;
				if (padding && payloadLength > 0)
				{
					payloadLength = Math.Max(0, payloadLength - bytes[offset + length - 1]);
				}

				RTCPPacket packet = CreatePacket(payloadType, firstByte);
				packet._PayloadType = payloadType;
				packet.FirstByte = firstByte;
				packet.Payload = BitAssistant.SubArray(bytes, offset + 4, payloadLength);
				packet.Deserialize();
				packets.Add(packet);
				offset += length;
			}
			return packets.ToArray();
		}

		private static RTCPPacket CreatePacket(byte payloadType, byte firstByte)
		{
			RTCPPacket packet = null;
			switch (payloadType)
			{
				case 200:
					packet = new RTCPSrPacket();
					break;
				case 201:
					packet = new RTCPRrPacket();
					break;
				case 202:
					packet = new RTCPSdesPacket();
					break;
				case 203:
					packet = new RTCPByePacket();
					break;
				case 204:
					packet = new RTCPAppPacket();
					break;
				case 205:
					if (firstByte == RTCPGenericNackPacket.FeedbackMessageTypeByte)
					{
						packet = new RTCPGenericNackPacket();
					}
					break;
				case 206:
					packet = RTCPPsPacket.CreatePacket(firstByte);
					break;
			}
			return packet ?? new RTCPUnknownPacket();
		}
	}
}
