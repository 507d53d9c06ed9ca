using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents an H.264 or H.265 frame.
	/// </summary>
	public class H264Frame
	{
		private static int _MaxAge = 2;
		private int Age = 0;

		private List<H264Packet> Packets = new List<H264Packet>();

		/// <summary>
		/// Creates an H.264 frame from the contents of an RTP packet.
		/// </summary>
		/// <param name="packet">The packet to initialize from.</param>
		public H264Frame(H264Packet packet)
		{
			Add(packet);
		}

		/// <summary>
		/// Gets or sets the number of cycles to wait before considering a frame incomplete.
		/// </summary>
		public static int MaxAge
		{
			get
			{
				return _MaxAge;
			}
			set
			{
				_MaxAge = value;
			}
		}

		/// <summary>
		/// Adds a packet to the H.264 frame.
		/// </summary>
		/// <param name="packet">The packet to add.</param>
		public void Add(H264Packet packet)
		{
			// make sure packets are inserted in sequence order
			for (int i = 0; i < Packets.Count; i++)
			{
				var existingPacket = Packets[i];
				if (unchecked((short)(packet.SequenceNumber - existingPacket.SequenceNumber)) < 0)
				{
					Packets.Insert(i, packet);
					return;
				}
			}
			Packets.Add(packet);
		}

		/// <summary>
		/// Increases the age of the frame.
		/// </summary>
		public void IncreaseAge()
		{
			Age++;
		}

		/// <summary>
		/// Returns true if the frame has aged out and is not expected
		/// to be complete.
		/// </summary>
		public bool IsAged
		{
			get
			{
				return Age >= MaxAge;
			}
		}

		/// <summary>
		/// Returns true if the frame is completely contained within RTP packets.
		/// </summary>
		public bool IsComplete
		{
			get
			{
				// if last packet has not been sent yet, frame is not complete
				if (!Packets[Packets.Count - 1].Last)
				{
					return false;
				}

				// find any gaps in sequence numbers, it means we're missing a packet
				long? sequenceNumber = null;
				foreach (H264Packet packet in Packets)
				{
					if (sequenceNumber == null)
					{
						sequenceNumber = packet.SequenceNumber;
						continue;
					}
					else
					{
						sequenceNumber = (sequenceNumber + 1) % 65536;
						if (sequenceNumber != packet.SequenceNumber)
						{
							return false; // missing packet
						}
					}
				}

				// all good
				return true;
			}
		}

		/// <summary>
		/// Assembles an NALU from an H.264 frame.
		/// </summary>
		/// <returns></returns>
		public byte[] Assemble()
		{
			// pack payloads into buffer
			VALMEBEX.ByteCollection encodedData = new VALMEBEX.ByteCollection();
			foreach (H264Packet packet in Packets)
			{
				foreach (H264Nalu nalu in packet.Nalus)
				{
					// we want to reconstruct the packet in whole, with start codes and NALU header, if certain conditions are met
					// this helps us determine the frame boundaries, a setting marker bit won't work as it's inconsistently set
					if ((packet.NaluType != H264NaluType.FuA && packet.NaluType != H264NaluType.FuB) || packet.FragmentStart)
					{
						encodedData.AddRange(nalu.GetBytes());
					}
					else if ((packet.NaluType == H264NaluType.FuA || packet.NaluType != H264NaluType.FuB))
					{
						encodedData.AddRange(nalu.Payload);
					}
				}
			}
			return encodedData.ToArray();
		}
	}

	/// <summary>
	/// Represents a single H.264 or H.265 NALU.
	/// </summary>
	public class H264Nalu
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public H264Nalu()
		{

		}

		/// <summary>
		/// Constructor that takes a byte array containing a header as the first byte.
		/// </summary>
		/// <param name="naluBytes">First byte is the NALU header followed by payload bytes.</param>
		public H264Nalu(byte[] naluBytes)
		{
			// The first byte is the header; the rest is payload.
			Payload = VALMEBEX.BitAssistant.SubArray(naluBytes, 1, naluBytes.Length - 1);
			Type = H264NaluType.GetNaluType(naluBytes[0]);
			FBit = (naluBytes[0] & FBitMask) != 0;
			NalRefIdc = (naluBytes[0] & NriMask);
		}

		/// <summary>
		/// Constructor that takes a F bit, NRI, and NALU type.
		/// </summary>
		/// <param name="payload">The NALU payload.</param>
		/// <param name="fbit">The F bit header value.</param>
		/// <param name="nri">The NRI header value.</param>
		/// <param name="type">The NALU type.</param>
		public H264Nalu(byte[] payload, bool fbit, int nri, int type)
		{
			Payload = payload;
			Type = type;
			FBit = fbit;
			NalRefIdc = nri;
		}

		/// <summary>
		/// H.264 Annex. B start codes.
		/// </summary>
		public static byte[] StartCode
		{
			get
			{
				return new byte[] { 0x00, 0x00, 0x00, 0x01 };
			}
		}

		/// <summary>
		/// The NALU header as a byte.
		/// </summary>
		public byte Header
		{
			get
			{
				// The header is built from NRI and type only; the F bit is not included.
				return VALMEBEX.BitAssistant.CastByte(NalRefIdc + Type);
			}
		}

		/// <summary>
		/// The payload sent with RTP, this is some segment of a NALU.
		/// </summary>
		public byte[] Payload
		{
			get;
			set;
		}

		/// <summary>
		/// F-Bit Mask
		/// </summary>
		public static byte FBitMask
		{
			get
			{
				return VALMEBEX.BitAssistant.CastByte(0x80);
			}
		}

		/// <summary>
		/// NRI Mask
		/// </summary>
		public static byte NriMask
		{
			get
			{
				return 0x60;
			}
		}

		/// <summary>
		/// Type Mask
		/// </summary>
		public static byte TypeMask
		{
			get
			{
				return 0x1f;
			}
		}

		/// <summary>
		/// FBit is always 0 in H.264.
		/// </summary>
		public bool FBit
		{
			get;
			private set;
		}

		/// <summary>
		/// NRI is useful for Firefox and Chrome, it marks priority of NALU. 
		/// </summary>
		public int NalRefIdc
		{
			get;
			private set;
		}

		/// <summary>
		/// The NALU type.
		/// </summary>
		public int Type
		{
			get;
			private set;
		}

		/// <summary>
		/// The NALU length (payload plus header) as network-order short bytes.
		/// </summary>
		public byte[] ShortLength
		{
			get
			{
				// Plus one for the header byte.
				return VALMEBEX.BitAssistant.GetShortBytesFromIntegerNetwork(Payload.Length + 1);
			}
		}

		/// <summary>
		/// The frame number.
		/// </summary>
		protected int FrameNum { get; private set; }

		/// <summary>
		/// The PPS ID.
		/// </summary>
		protected int PpsId { get; private set; }

		/// <summary>
		/// The SPS ID.
		/// </summary>
		protected int SpsId { get; private set; }

		/// <summary>
		/// The IDR picture ID.
		/// </summary>
		protected int IdrPicId { get; private set; }

		/// <summary>
		/// The field picture flag.
		/// </summary>
		protected int FieldPicFlag { get; private set; }

		/// <summary>
		/// The bottom field flag.
		/// </summary>
		protected int BottomFieldFlag { get; private set; }

		/// <summary>
		/// The picture order count type.
		/// </summary>
		protected int PicOrderCntType { get; private set; }

		/// <summary>
		/// The IDR picture flag.
		/// </summary>
		protected int IdrPicFlag { get; private set; }

		/// <summary>
		/// The slice type.
		/// </summary>
		protected int SliceType { get; private set; }

		/// <summary>
		/// The first macroblock in the slice.
		/// </summary>
		protected int FirstMbInSlice { get; private set; }

		/// <summary>
		/// The picture order count LSB.
		/// </summary>
		protected int PicOrderCntLsb { get; private set; }

		/// <summary>
		/// The delta picture order counts.
		/// </summary>
		protected int[] DeltaPicOrderCnt { get; private set; }

		/// <summary>
		/// Get the NALU as bytes.
		/// </summary>
		/// <returns></returns>
		public byte[] GetBytes()
		{
			return GetBytes(this);
		}

		/// <summary>
		/// Get the NALU as bytes from an NALU object.
		/// </summary>
		/// <returns></returns>
		public byte[] GetBytes(H264Nalu nalu)
		{
			// Layout: 4-byte start code, 1 header byte, then the payload.
			byte[] naluBytes = new byte[nalu.Payload.Length + StartCode.Length + 1];
			VALMEBEX.BitAssistant.Copy(StartCode, 0, naluBytes, 0, StartCode.Length);
			naluBytes[StartCode.Length] = nalu.Header;
			VALMEBEX.BitAssistant.Copy(nalu.Payload, 0, naluBytes, StartCode.Length + 1, nalu.Payload.Length);
			return naluBytes;
		}

		/// <summary>
		/// Extracts an NALU using as start search at index 0.
		/// </summary>
		/// <param name="encodedData"></param>
		/// <returns></returns>
		public static H264Nalu GetNalu(byte[] encodedData)
		{
			return GetNalu(encodedData, 0);
		}

		/// <summary>
		/// Extract NALU from a bigger byte stream.
		/// </summary>
		/// <param name="encodedData">Original data that has NALU headers.</param>
		/// <param name="nalStart">Start offset (to save searching through the entire NALU)</param>
		/// <returns></returns>
		public static H264Nalu GetNalu(byte[] encodedData, int nalStart)
		{
			// FindNalu returns the index after a 3-byte prefix, so stepping back 3 bytes, plus a
			// leading zero byte when present, reaches the start of the start code.
			int nextStart = FindNalu(encodedData, nalStart);
			int nalEnd = nextStart;

			// no more NALs
			if (nalEnd < 0)
			{
				nalEnd = encodedData.Length;
			}
			else
			{
				nalEnd -= 3;
				if (nalEnd > nalStart && encodedData[nalEnd - 1] == 0)
				{
					nalEnd--;
				}
			}

			H264Nalu nalu = new H264Nalu(VALMEBEX.BitAssistant.SubArray(encodedData, nalStart, nalEnd - nalStart));

			// seen a weird situation with some devices
			// fbit segment, for now ignorning 
			if (nalu.FBit || nalu.Type == 0)
			{
				// NALUs with the F bit set or type 0 are skipped by recursing to the next one.
				if (nextStart < 0)
				{
					return null;
				}
				return GetNalu(encodedData, nextStart);
			}

			return nalu;
		}

		/// <summary>
		/// Searches for NALU start code. Returns offset immediately following the NALU start code and thus points to the NALU header.
		/// </summary>
		/// <param name="encodedData"></param>
		/// <returns></returns>
		public static int FindNalu(byte[] encodedData)
		{
			return FindNalu(encodedData, 0);
		}

		/// <summary>
		/// Searches for NALU start code. Returns offset immediately following the NALU start code and thus points to the NALU header.
		/// </summary>
		/// <param name="encodedData"></param>
		/// <param name="start">The starting index in the raw byte array (allows the function to skip part of the byte array)</param>
		/// <returns></returns>
		public static int FindNalu(byte[] encodedData, int start)
		{
			int naluIndex = start;
			// The scan stops 3 bytes from the end, so index + 2 stays in range.
			int scanEnd = encodedData.Length - 3;
			while (naluIndex < scanEnd)
			{
				// Matches 00 00 01, which also finds the tail of a 4-byte start code.
				if (encodedData[naluIndex] == StartCode[1] && encodedData[naluIndex + 1] == StartCode[2] && encodedData[naluIndex + 2] == StartCode[3])
				{
					break;
				}
				naluIndex++;
			}

			// Returns -1 when no start code is found.
			if (naluIndex + 1 > scanEnd)
			{
				return -1;
			}

			return naluIndex + 3;
		}

		/// <summary>
		/// Slice type codes.
		/// </summary>
		protected enum SliceTypeDefs
		{
			/// <summary>
			/// P
			/// </summary>
			P = 0,

			/// <summary>
			/// B
			/// </summary>
			B = 1,

			/// <summary>
			/// I
			/// </summary>
			I = 2,

			/// <summary>
			/// SP
			/// </summary>
			SP = 3,

			/// <summary>
			/// SI
			/// </summary>
			SI = 4,

			/// <summary>
			/// P (non-VCL)
			/// </summary>
			PNonVcl = 5,

			/// <summary>
			/// B (non-VCL)
			/// </summary>
			BNonVcl = 6,

			/// <summary>
			/// I (non-VCL)
			/// </summary>
			INonVcl = 7,

			/// <summary>
			/// SP (non-VCL)
			/// </summary>
			SPNonVcl = 8,

			/// <summary>
			/// SI (non-VCL)
			/// </summary>
			SINonVcl = 9
		}

		/// <summary>
		/// Returns the unique frame key.
		/// </summary>
		/// <returns>A unique frame key.</returns>
		private string GetNaluKey()
		{
			return FrameNum.ToString() + "."
					 + PpsId.ToString() + "."
					 + FieldPicFlag.ToString() + "."
					 + BottomFieldFlag.ToString() + "."
					 + NalRefIdc.ToString() + "."
					 + PicOrderCntType.ToString() + "."
					 + IdrPicFlag.ToString();
		}
	}

	/// <summary>
	/// H.264 NALU types.
	/// </summary>
	public class H264NaluType
	{
		/// <summary>
		/// An unknown type.
		/// </summary>
		public const int Unknown = 0;

		/// <summary>
		/// A slice.
		/// </summary>
		public const int Slice = 1;

		/// <summary>
		/// An IDR.
		/// </summary>
		public const int Idr = 5;

		/// <summary>
		/// An SEI.
		/// </summary>
		public const int Sei = 6;

		/// <summary>
		/// An SPS.
		/// </summary>
		public const int Sps = 7;

		/// <summary>
		/// A PPS.
		/// </summary>
		public const int Pps = 8;

		/// <summary>
		/// A STAP-A.
		/// </summary>
		public const int StapA = 24;

		/// <summary>
		/// A STAP-B.
		/// </summary>
		public const int StapB = 25;

		/// <summary>
		/// An MTAP16.
		/// </summary>
		public const int Mtap16 = 26;

		/// <summary>
		/// An MTAP24.
		/// </summary>
		public const int Mtap24 = 27;

		/// <summary>
		/// An FU-A.
		/// </summary>
		public const int FuA = 28;

		/// <summary>
		/// An FU-B.
		/// </summary>
		public const int FuB = 29;

		/// <summary>
		/// Default constructor.
		/// </summary>
		public H264NaluType()
		{

		}

		/// <summary>
		/// Parses an H.264 NAL type from a byte.
		/// </summary>
		/// <param name="packetByte">The byte to parse from.</param>
		/// <returns></returns>
		public static int GetNaluType(byte packetByte)
		{
			// The type is the low 5 bits of the header byte.
			return GetNaluType(packetByte & 0x1F);
		}

		/// <summary>
		/// Parses an H.264 NAL type from an.
		/// </summary>
		/// <param name="type">The type to parse from.</param>
		public static int GetNaluType(int type)
		{
			switch (type)
			{
				case Idr:
					return Idr;
				case Pps:
					return Pps;
				case Sei:
					return Sei;
				case Slice:
					return Slice;
				case Sps:
					return Sps;
				case StapA:
					return StapA;
				case StapB:
					return StapB;
				case Mtap16:
					return Mtap16;
				case Mtap24:
					return Mtap24;
				case FuA:
					return FuA;
				case FuB:
					return FuA;
				default:
					return Unknown;
			}
		}

		/// <summary>
		/// Returns true if the type is a single NALU type (the payload represents 1 NALU).
		/// </summary>
		/// <param name="type">The type to check.</param>
		public static bool IsSingleNalu(int type)
		{
			// Types 1 to 22 carry one NALU per payload.
			return (type > 0 && type < 23);
		}
	}
}
