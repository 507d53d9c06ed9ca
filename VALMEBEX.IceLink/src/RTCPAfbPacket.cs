namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Application layer feedback message.
	/// </summary>
	public class RTCPAfbPacket : RTCPPsPacket
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public RTCPAfbPacket()
			: base(FeedbackMessageTypeByte)
		{
		}

		/// <summary>
		/// Get the feedback message type byte.
		/// </summary>
		public static byte FeedbackMessageTypeByte
		{
			get
			{
				return 15;
			}
		}

		/// <summary>
		/// Get or set the AFB payload.
		/// </summary>
		public byte[] AFBPayload
		{
			get;
			set;
		}

		/// <summary>
		/// Deserialize the AFB.
		/// </summary>
		protected internal override void DeserializeFCI()
		{
			// The whole FCI is kept as the AFB payload, with no further parsing of its contents.
			AFBPayload = base.FCIPayload;
		}

		/// <summary>
		/// Serialize the AFB.
		/// </summary>
		protected internal override void SerializeFCI()
		{
			// Must run before the base class appends FCIPayload, since the base reads that
			// property straight after this call.
			base.FCIPayload = AFBPayload;
		}
	}
}
