using System;
using System.Collections.Generic;
using VALMEBEX.IceLink.Rtcp;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Represents the base class for all media control frames,
	/// which convey certain control events of the media layer.
	/// </summary>
	public class MediaControlFrame : Dynamic
	{
		/// <summary>
		/// Gets the stream id of the control frame.
		/// </summary>
		/// <value>The stream id.</value>
		public string StreamId { get; internal set; }

		/// <summary>
		/// Gets the fixed length of the header.
		/// </summary>
		/// <value>The length, in bytes, of the header.</value>
		public static int FixedHeaderLength { get { return 4; } }

		/// <summary>
		/// Gets or sets the backing buffer of the control frame.
		/// </summary>
		/// <value>The backing data buffer of the control frame.</value>
		public DataBuffer DataBuffer
		{
			get
			{
				return _DataBuffer;
			}
			protected set
			{
				// Every set rebuilds the RTCP packet view over the new buffer, so Version,
				// PayloadType and the other header properties always read and write the buffer
				// most recently assigned.
				_DataBuffer = value;
				Packet = new VALMEBEX.IceLink.Rtcp.Packet(_DataBuffer);
			}
		}
		private DataBuffer _DataBuffer;
		private VALMEBEX.IceLink.Rtcp.Packet Packet;

		/// <summary>
		/// Gets or sets the version of the control frame.
		/// </summary>
		/// <value>The two bit value representing the RTCP version.</value>
		public int Version { get { return Packet.Version; } set { Packet.Version = value; } }
		/// <summary>
		/// Gets or sets the generic value of the first byte, last five bits of the control frame.
		/// </summary>
		/// <value>The five bit value.</value>
		public int Byte1Last5Bits { get { return Packet.Byte1Last5Bits; } set { Packet.Byte1Last5Bits = value; } }
		/// <summary>
		/// Gets or sets the type of the PayloadType. This value determines the type of control frame that is represented.
		/// </summary>
		/// <value>The second byte of the RTCP control frame.</value>
		public int PayloadType { get { return Packet.PayloadType; } set { Packet.PayloadType = value; } }
		/// <summary>
		/// Gets or sets the backing buffer of the RTCP control frame payload.
		/// </summary>
		/// <value>The backing data buffer of the control frame.</value>
		public DataBuffer Payload { get { return Packet.Payload; } private set { Packet.Payload = value; } }
		/// <summary>
		/// Gets or sets the payload length with padding of the RTCP control frame.
		/// </summary>
		/// <value>The payload length with padding of the RTCP control frame.</value>
		public int PayloadLengthWithPadding { get { return Packet.PayloadLengthWithPadding; } protected set { Packet.PayloadLengthWithPadding = value; } }

		//
		// Constructors
		//

		/// <summary>
		/// Initializes a new instance of the <see cref="T:VALMEBEX.IceLink.MediaControlFrame"/> class.
		/// </summary>
		public MediaControlFrame()
		{
			// With no buffer, a zeroed buffer of exactly FixedHeaderLength (4) bytes is allocated
			// so the header properties have storage to work on.
			Initialize(null);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="T:VALMEBEX.IceLink.MediaControlFrame"/> class.
		/// </summary>
		/// <param name="buffer">The backing buffer of the control frame.</param>
		public MediaControlFrame(DataBuffer buffer)
		{
			Initialize(buffer);
		}

		private void Initialize(DataBuffer buffer)
		{
			if (buffer == null)
			{
				buffer = DataBuffer.Allocate(FixedHeaderLength);
			}
			// A caller-supplied buffer shorter than the 4-byte fixed header is rejected; a 3-byte
			// buffer throws here instead of failing later when a header field is read.
			if (buffer.Length < FixedHeaderLength)
			{
				throw new Exception("DataBuffer must be at least " + FixedHeaderLength.ToString() + " bytes long.");
			}
			DataBuffer = buffer;
		}

		/// <summary>
		/// Parses a data buffer into an array of media control frames.
		/// </summary>
		/// <param name="dataBuffer">The data buffer to parse.</param>
		/// <returns>The array of media control frames.</returns>
		public static MediaControlFrame[] Parse(DataBuffer dataBuffer)
		{
			// A null buffer yields null, not an empty array, and callers must handle both.
			if (dataBuffer == null)
			{
				return null;
			}
			return Parse(VALMEBEX.IceLink.Rtcp.Packet.Parse(dataBuffer));
		}

		internal static MediaControlFrame[] Parse(VALMEBEX.IceLink.Rtcp.Packet[] packets)
		{
			if (packets == null)
			{
				return null;
			}
			List<MediaControlFrame> mediaControlFrames = new List<MediaControlFrame>();
			foreach (VALMEBEX.IceLink.Rtcp.Packet packet in packets)
			{
				// A null entry in the packet array becomes a null element in the result, because
				// the single-packet overload returns null for it.
				mediaControlFrames.Add(Parse(packet));
			}
			return mediaControlFrames.ToArray();
		}

		internal static MediaControlFrame Parse(VALMEBEX.IceLink.Rtcp.Packet packet)
		{
			if (packet == null)
			{
				return null;
			}
			// Dispatch is by payload type first; for the two feedback payload types the low five
			// bits of the first byte then choose the subtype.
			int payloadType = packet.PayloadType;
			if (payloadType == SRControlFrame.RegisteredPayloadType)
			{
				return new SRControlFrame(packet.Buffer);
			}
			if (payloadType == RRControlFrame.RegisteredPayloadType)
			{
				return new RRControlFrame(packet.Buffer);
			}
			if (payloadType == SdesControlFrame.RegisteredPayloadType)
			{
				return new SdesControlFrame(packet.Buffer);
			}
			if (payloadType == ByeControlFrame.RegisteredPayloadType)
			{
				return new ByeControlFrame(packet.Buffer);
			}
			if (payloadType == AppControlFrame.RegisteredPayloadType)
			{
				return new AppControlFrame(packet.Buffer);
			}
			if (payloadType == RtpControlFrame.RegisteredPayloadType)
			{
				// Within this payload type, a feedback message type not listed below falls back to
				// a plain MediaControlFrame, so the packet is kept but not typed.
				int byte1Last5Bits = packet.Byte1Last5Bits;
				if (byte1Last5Bits == GenericNackControlFrame.RegisteredFeedbackMessageType)
				{
					return new GenericNackControlFrame(packet.Buffer);
				}
				if (byte1Last5Bits == TmmbrControlFrame.RegisteredFeedbackMessageType)
				{
					return new TmmbrControlFrame(packet.Buffer);
				}
				if (byte1Last5Bits == TmmbnControlFrame.RegisteredFeedbackMessageType)
				{
					return new TmmbnControlFrame(packet.Buffer);
				}
				return new MediaControlFrame(packet.Buffer);
			}
			if (payloadType == PayloadSpecificControlFrame.RegisteredPayloadType)
			{
				// Same two-level dispatch as above for payload-specific feedback; unmatched
				// message types fall back to a plain MediaControlFrame.
				int byte1Last5Bits = packet.Byte1Last5Bits;
				if (byte1Last5Bits == PliControlFrame.RegisteredFeedbackMessageType)
				{
					return new PliControlFrame(packet.Buffer);
				}
				if (byte1Last5Bits == FirControlFrame.RegisteredFeedbackMessageType)
				{
					return new FirControlFrame(packet.Buffer);
				}
				if (byte1Last5Bits == LrrControlFrame.RegisteredFeedbackMessageType)
				{
					return new LrrControlFrame(packet.Buffer);
				}
				if (byte1Last5Bits == SliControlFrame.RegisteredFedbackMessageType)
				{
					return new SliControlFrame(packet.Buffer);
				}
				if (byte1Last5Bits == RembControlFrame.RegisteredFeedbackMessageType)
				{
					return new RembControlFrame(packet.Buffer);
				}
				return new MediaControlFrame(packet.Buffer);
			}
			// Payload types not registered by any subclass still produce a frame, so one unknown
			// packet never drops the rest of a compound packet.
			return new MediaControlFrame(packet.Buffer);
		}

		/// <summary>
		/// Inserts one frame at index and returns a new array; the input array is passed to Splice
		/// and the result must be used in its place.
		/// </summary>
		public static MediaControlFrame[] AddControlFrame(MediaControlFrame[] controlFrames, MediaControlFrame addControlFrame, int index)
		{
			return Utility.Splice<MediaControlFrame>(controlFrames, index, new MediaControlFrame[] { addControlFrame }, CreateControlFrameArray);
		}

		public static MediaControlFrame[] AddControlFrames(MediaControlFrame[] controlFrames, MediaControlFrame[] addControlFrames, int index)
		{
			return Utility.Splice<MediaControlFrame>(controlFrames, index, addControlFrames, CreateControlFrameArray);
		}

		/// <summary>
		/// Removes exactly one frame at index and returns the resulting array.
		/// </summary>
		public static MediaControlFrame[] RemoveControlFrame(MediaControlFrame[] controlFrames, int index)
		{
			return Utility.Splice<MediaControlFrame>(controlFrames, index, 1, CreateControlFrameArray);
		}

		private static MediaControlFrame[] CreateControlFrameArray(int size)
		{
			return new MediaControlFrame[size];
		}
	}
}
