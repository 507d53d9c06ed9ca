using System;
using System.Collections.Generic;

using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// An H264 packet.
	/// </summary>
	public class H264Packet
	{
		/// <summary>
		/// The maximum packet size, in bytes, for an H264 packet.
		/// </summary>
		public const int MaxPacketSize = 1150;
		
		/// <summary>
		/// Creates a new H264 packet (empty).
		/// </summary>
		public H264Packet()
		{
			FragmentEnd = false;
			FragmentStart = false;
		}

		//NOTE: state is not copied from the nalus.
		/// <summary>
		/// Creates a new H264 packet with an existing nalu.
		/// </summary>
		/// <param name="nalu">The existing nalu.</param>
		public H264Packet(H264Nalu nalu)
		{
			// Only the nalu and its type are taken; the fragment flags, sequence number and Last
			// keep their defaults and must be set by the caller.
			Nalus = new H264Nalu[] { nalu };
			NaluType = nalu.Type;
		}

		/// <summary>
		/// The H264 packet NAL unit type.
		/// </summary>
		public int NaluType
		{
			get;
			private set;
		}

		/// <summary>
		/// The payload bytes.
		/// </summary>
		public byte[] Payload
		{
			get
			{
				// STAP-A writes each nalu as a two-byte size, then its header, then its payload.
				// FU-A writes only the payload, because GetBytes adds the indicator and FU
				// headers. Single nalus write header then payload.
				var payload = new ByteCollection();
				for (int x = 0; x < Nalus.Length; x++)
				{
					if (NaluType == H264NaluType.StapA)
					{
						payload.AddRange(Nalus[x].ShortLength);
					}
					if (NaluType != H264NaluType.FuA)
					{
						payload.Add(Nalus[x].Header);
					}
					payload.AddRange(Nalus[x].Payload);
				}
				return payload.ToArray();
			}
		}

		/// <summary>
		/// Flag indicating whether or not this packet is the start of a fragmented nalu (FU-A).
		/// </summary>
		public bool FragmentStart
		{
			get;
			private set;
		}

		/// <summary>
		/// Flag indicating whether or not this packet is the end of a fragmented nalu (FU-A).
		/// </summary>
		public bool FragmentEnd
		{
			get;
			private set;
		}

		/// <summary>
		/// The sequence number of this packet. Currently, only used when the
		/// packet is the start of a fragment.
		/// </summary>
		public long SequenceNumber
		{
			get;
			set;
		}

		/// <summary>
		/// Flag indicating whether or not this is the last packet in a batch.
		/// </summary>
		public bool Last
		{
			get;
			set;
		}

		/// <summary>
		/// The encapsulated NAL units of this packet.
		/// </summary>
		public H264Nalu[] Nalus
		{
			get;
			set;
		}

		/// <summary>
		/// Bit mask for determining whether an H264 packet is a fragment start.
		/// </summary>
		public static byte FuSBitMask
		{
			get
			{
				return BitAssistant.CastByte(0x80);
			}
		}

		/// <summary>
		/// Bit mask for determining whether an H264 packet is a fragment end.
		/// </summary>
		public static byte FuEBitMask
		{
			get
			{
				return 0x40;
			}
		}

		/// <summary>
		/// Bit mask for determining whether an H264 packet reversed bit is false.
		/// </summary>
		public static byte FuRBitMask
		{
			get
			{
				return 0x20;
			}
		}

		/// <summary>
		/// Parses the bytes into an H264 packet (no point header).
		/// </summary>
		/// <param name="packetBytes">The payload bytes (i.e. the packet contents).</param>
		/// <returns>An H264Packet.</returns>
		public static H264Packet ParseBytes
			(
				byte[] packetBytes
			)
		{
			if (packetBytes == null || packetBytes.Length < 1)
			{
				Log.Error("H264Packet ParseBytes packetBytes is empty");
				return null;
			}
			var packet = new H264Packet();
			var nalus = new List<H264Nalu>();
			// The first byte holds the outer NAL type: STAP-A, FU-A or a single nalu. It decides
			// how the rest is read.
			packet.NaluType = H264NaluType.GetNaluType(packetBytes[0]);
			packet.FragmentStart = false;
			packet.FragmentEnd = false;
			if (packet.NaluType == H264NaluType.StapA)
			{
				int nalSize = 0;
				// STAP-A layout is one indicator byte, then repeated [2-byte big-endian
				// size][nalu]. So the first nalu begins at 3, and its size sits in bytes 1 and 2.
				int nalStart = 3;
				while (nalStart < packetBytes.Length)
				{
					// Example: size bytes 0x01, 0x2C give 1 * 256 + 44 = 300 bytes.
					nalSize = (packetBytes[nalStart - 2] * 0x100 + packetBytes[nalStart - 1]);
					if (nalStart + nalSize > packetBytes.Length)
					{
						Log.DebugFormat("H264Packet ParseBytes packetBytes STAP-A size error: nalSize={0} packetBytesLength={1} nalStart={2} sizeBytes=[{3},{4}]", new string[] { nalSize.ToString(), packetBytes.Length.ToString(), nalStart.ToString(), packetBytes[nalStart - 2].ToString(), packetBytes[nalStart - 1].ToString() });
						// A size that runs past the end is cut to the bytes left, so a bad length
						// cannot read out of bounds.
						nalSize = packetBytes.Length - nalStart;
					}
					nalus.Add(new H264Nalu(BitAssistant.SubArray(packetBytes, nalStart, nalSize)));
					// Skip this nalu and the next two-byte size field; the loop ends once no bytes
					// remain.
					nalStart += nalSize + 2;
				}
			}
			else if (packet.NaluType == H264NaluType.FuA)
			{
				if (packetBytes.Length < 2)
				{
					Log.Error("H264Packet ParseBytes packetBytes FU-A header is incomplete");
					return null;
				}

				//Determine first/end flag.
				if ((packetBytes[1] & FuSBitMask) != 0)
				{
					packet.FragmentStart = true;
				}
				else if ((packetBytes[1] & FuEBitMask) != 0)
				{
					packet.FragmentEnd = true;
				}

				//Create a Nalu with a dummy header of the appropriate values. Nalu types are
				//necessary for packet type determination of parsing.
				bool naluF = ((packetBytes[0] & H264Nalu.FBitMask) == 0x01);
				// The real nalu header is not sent in FU-A. It is rebuilt from NRI in the
				// indicator byte and the type in the FU header. The fragment data starts after
				// these two bytes.
				int naluNri = (packetBytes[0] & H264Nalu.NriMask);
				int naluType = H264NaluType.GetNaluType(packetBytes[1]);
				nalus.Add(new H264Nalu(BitAssistant.SubArray(packetBytes, 2, packetBytes.Length - 2), naluF, naluNri, naluType));
			}
			else if (H264NaluType.IsSingleNalu(packet.NaluType))
			{
				nalus.Add(new H264Nalu(packetBytes));
			}
			else
			{
				Log.Error("Unsupported H264Packet NaluType");
				return null;
			}
			packet.Nalus = nalus.ToArray();
			return packet;
		}

		/// <summary>
		/// Gets the bytes for this packet (with a payload header).
		/// </summary>
		/// <returns>The payload bytes.</returns>
		public byte[] GetBytes()
		{
			return GetBytes(this);
		}

		/// <summary>
		/// Gets the bytes for an H264 packet (with a payload header).
		/// </summary>
		/// <param name="packet">The H264 packet.</param>
		/// <returns>The payload bytes.</returns>
		public static byte[] GetBytes
			(
				H264Packet packet
			)
		{
			var packetBytes = new ByteCollection();
			if (!H264NaluType.IsSingleNalu(packet.NaluType))
			{
				// Aggregate and fragment packets begin with an indicator byte: the first nalu's
				// NRI bits plus the STAP-A or FU-A type.
				packetBytes.Add((byte)(packet.Nalus[0].NalRefIdc + packet.NaluType));
				if (packet.NaluType == H264NaluType.FuA)
				{
					// FU header: S and E bits plus the original nalu type. For example, a start
					// fragment of type 5 gives 0x80 + 5 = 0x85.
					packetBytes.Add((byte)((packet.FragmentStart ? FuSBitMask : 0x00) + (packet.FragmentEnd ? FuEBitMask : 0x00) + packet.Nalus[0].Type));
				}
			}
			packetBytes.AddRange(packet.Payload);
			return packetBytes.ToArray();
		}

		/// <summary>
		/// Packetize an encoded H264 frame according to RFC 3984 and return the packets.
		/// </summary>
		/// <param name="encodedData">The encoded frame.</param>
		/// <returns>The packetized data.</returns>
		public static H264Packet[] Packetize(byte[] encodedData)
		{
			// Mode 0 is single-nalu mode: a nalu larger than the payload limit makes the call
			// return null.
			return Packetize(encodedData, 0);
		}

		/// <summary>
		/// Packetize an encoded H264 frame according to RFC 3984 and return the packets.
		/// </summary>
		/// <param name="encodedData">The encoded frame.</param>
		/// <param name="packetizationMode">The packetization mode.</param>
		/// <returns>The packetized data.</returns>
		public static H264Packet[] Packetize(byte[] encodedData, int packetizationMode)
		{
			// One byte is kept for the header of a single or aggregate packet, giving 1149 bytes.
			int maxPayloadSize = MaxPacketSize - 1;
			var nalus = new List<H264Nalu>();
			int naluAccumulatorLength = 0;
			var packets = new List<H264Packet>();

			//Start searching for NALUs
			int pos = H264Nalu.FindNalu(encodedData, 0);
			do
			{
				//Extract the payload of the NALU from the buffer.
				H264Nalu nalu = H264Nalu.GetNalu(encodedData, pos);
				if (nalu == null)
				{
					//Only skipped NALUs were left.
					break;
				}

				//Samples containing fewer than maxPayloadSize are directly packetized using
				//the Single NAL Unit packetization method. Samples containing more than
				//maxPayloadSize are packetized using the fragmentation unit defined in the
				//H.264 standard.
				if (nalu.Payload.Length > maxPayloadSize)
				{
					if (packetizationMode == 0)
					{
						//Can't fragment in this mode.
						Log.Error("NAL Unit too large for H.264 Single NAL packetization mode. NaluSize=" + nalu.Payload.Length + ", MaxPayloadSize=" + maxPayloadSize);
						return null;
					}

					//
					//  +---------------+
					//  |0|1|2|3|4|5|6|7|
					//  +-+-+-+-+-+-+-+-+
					//  |F|NRI|  Type   | (Header)
					//  +---------------+
					//
					//  +---------------+
					//  |0|1|2|3|4|5|6|7|
					//  +-+-+-+-+-+-+-+-+
					//  |S|E|R|  Type   | (FU Header)
					//  +---------------+
					//
					//  To pack the Fragmentation Unit (FU) for RTP transport,
					//  the original NAL unit header is used in the following way.
					//  The Type field of the original NAL unit header is taken over
					//  by the FU header, and the length of the FU payload is set to
					//  the length of the fragment, plus one.  (The length of the FU
					//  payload is simply the length of the RTP payload minus one.)
					//

					//Flush the NALU accumulator to keep the NALUs in order
					if (nalus.Count > 0)
					{
						// Pending small nalus must be sent before the fragments so that nalu order
						// in the stream is kept.
						packets.Add(FlushNaluAccumulator(nalus.ToArray()));
						nalus.Clear();
						naluAccumulatorLength = 0;
					}

					// FU-A uses two header bytes, so each fragment carries at most 1148 bytes of
					// the nalu.
					int fragmentMaxPayloadSize = maxPayloadSize - 1;
					bool reachedEnd = false;
					int payloadStart = 0;
					while (!reachedEnd)
					{
						//Trim fragment maximum payload size to what's left
						if (fragmentMaxPayloadSize + payloadStart >= nalu.Payload.Length)
						{
							// The last fragment takes whatever remains. For example, a 3000-byte
							// payload splits into 1148, 1148 and 704.
							fragmentMaxPayloadSize = nalu.Payload.Length - payloadStart;
							reachedEnd = true;
						}

						//Add a (payload minus header) packet
						var packet = new H264Packet
						(
							new H264Nalu
							(
								//Exclude the Nalu header since the packet is the fragment header.
								BitAssistant.SubArray(nalu.Payload, payloadStart, fragmentMaxPayloadSize),
								false,
								nalu.NalRefIdc,
								nalu.Type
							)
						)
						{
							NaluType = H264NaluType.FuA,
							FragmentStart = (payloadStart == 0),
							FragmentEnd = reachedEnd
						};

						//Add the current fragment to FU-A phase packet.
						packets.Add(packet);

						//Start in the next available location.
						payloadStart += fragmentMaxPayloadSize;
					}
				}
				else if (nalu.Payload.Length > 0)
				{
					if (packetizationMode == 0)
					{
						//Can't accumulate nals in this mode.
						packets.Add(new H264Packet(nalu));
					}
					else
					{
						//If the current packet size + the length of the NALU being
						//processed is greater than MaxPacketSize, then...
						if (naluAccumulatorLength + nalu.Payload.Length > maxPayloadSize && nalus.Count > 0)
						{
							packets.Add(FlushNaluAccumulator(nalus.ToArray()));
							nalus.Clear();
							naluAccumulatorLength = 0;
						}

						//Accumulate packet
						nalus.Add(nalu);
						naluAccumulatorLength += nalu.Payload.Length;
					}
				}
				//else skip empty NALU

				//Set the position past this NALU and any GetNalu skipped (F bit or unknown type)
				//before it, whichever start code length follows each.
				while ((encodedData[pos] & H264Nalu.FBitMask) != 0 || H264NaluType.GetNaluType(encodedData[pos]) == H264NaluType.Unknown)
				{
					pos = H264Nalu.FindNalu(encodedData, pos);
				}
				pos = H264Nalu.FindNalu(encodedData, pos);
			}
			while(pos >= 0 && pos < encodedData.Length);

			//Flush the NALU accumulator.
			if (nalus.Count > 0)
			{
				packets.Add(FlushNaluAccumulator(nalus.ToArray()));
			}
			//If no packets were added, the data cannot be packetized.
			else if (packets.Count == 0)
			{
				Log.Error("Cannot packetize data.");
				return null;
			}

			return packets.ToArray();
		}

		private static H264Packet FlushNaluAccumulator
			(
				H264Nalu[] nalus
			)
		{
			if (nalus.Length == 1)
			{
				// A single accumulated nalu is sent as a plain single-nalu packet rather than a
				// one-entry STAP-A.
				return new H264Packet(nalus[0]);
			}
			else
			{
				return new H264Packet()
				{
					NaluType = H264NaluType.StapA,
					Nalus = nalus
				};
			}
		}

		/// <summary>
		/// Depackets an array of parsed H264 packets.
		/// </summary>
		/// <param name="packets">The parsed H264 packets.</param>
		/// <returns>Raw data depacketized from the packets.</returns>
		public static byte[] Depacketize(H264Packet[] packets)
		{
			return Depacketize(packets, 0);
		}

		/// <summary>
		/// Depackets an array of parsed H264 packets.
		/// </summary>
		/// <param name="packets">The H264 packets.</param>
		/// <param name="packetizationMode">The packetization mode.</param>
		/// <returns>Raw data depacketized from the packets.</returns>
		public static byte[] Depacketize(H264Packet[] packets, int packetizationMode)
		{
			//Add up all the nalu sizes to get the frame size
			var frameSize = 0;
			foreach (var packet in packets)
			{
				// Size the frame from GetBytes, which also adds indicator bytes, so
				// this total must match what is copied.
				frameSize += packet.GetBytes().Length;
			}

			//Create a frame.
			int pos = 0;
			var frame = new byte[frameSize];

			//Add the nalu bytes to the frame
			foreach (var packet in packets)
			{
				byte[] packetBytes = packet.GetBytes();
				BitAssistant.Copy(packetBytes, 0, frame, pos, packetBytes.Length);
				pos += packetBytes.Length;
			}

			//Return the completed frame.
			return frame;
		}
	}
}
