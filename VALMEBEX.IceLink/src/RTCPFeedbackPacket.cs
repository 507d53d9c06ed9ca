namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Helper class for objects represent an RTCP packet of type 205 or 206.
	/// </summary>
	public abstract class RTCPFeedbackPacket : RTCPPacket
	{
		/// <summary>
		/// Deserialize the FCI.
		/// </summary>
		protected internal abstract void DeserializeFCI();

		/// <summary>
		/// Serialize the FCI.
		/// </summary>
		protected internal abstract void SerializeFCI();

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="feedbackMessageType">The feedback message type.</param>
		public RTCPFeedbackPacket(byte feedbackMessageType)
		{
			FeedbackMessageType = feedbackMessageType;
		}

		/// <summary>
		/// Get or set the feedback message type.
		/// </summary>
		public byte FeedbackMessageType
		{
			get;
			set;
		}

		/// <summary>
		/// Get or set the packet sender synchronization source.
		/// </summary>
		public long PacketSenderSynchronizationSource
		{
			get;
			set;
		}

		/// <summary>
		/// Get or set the media source synchronization source.
		/// </summary>
		public long MediaSourceSynchronizationSource
		{
			get;
			set;
		}

		/// <summary>
		/// Get or set the FCI payload.
		/// </summary>
		public byte[] FCIPayload
		{
			get;
			set;
		}

		/// <summary>
		/// Deserialize.
		/// </summary>
		protected internal override void Deserialize()
		{
			// For feedback packets the first header byte carries the message type, so the stored
			// type follows the wire.
			FeedbackMessageType = base.FirstByte;
			int index = 0;
			// Payload layout: sender SSRC at bytes 0-3, media SSRC at 4-7, FCI from byte 8 onward,
			// all big-endian.
			PacketSenderSynchronizationSource = BitAssistant.ToLongFromIntegerNetwork(base.Payload, index);
			index += 4;
			MediaSourceSynchronizationSource = BitAssistant.ToLongFromIntegerNetwork(base.Payload, index);
			index += 4;
			// Subclasses read FCIPayload in DeserializeFCI, so it must be set before that call.
			FCIPayload = BitAssistant.SubArray(base.Payload, index);
			DeserializeFCI();
		}

		/// <summary>
		/// Serialize.
		/// </summary>
		protected internal override void Serialize()
		{
			// Writes the message type back into the header byte, mirroring Deserialize.
			base.FirstByte = FeedbackMessageType;
			ByteCollection bytes = new ByteCollection();
			bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(PacketSenderSynchronizationSource));
			bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(MediaSourceSynchronizationSource));
			// SerializeFCI fills FCIPayload, so it must come before the FCI is appended; both
			// SSRCs go first, four bytes each.
			SerializeFCI();
			bytes.AddRange(FCIPayload);
			base.Payload = bytes.ToArray();
		}
	}
}
