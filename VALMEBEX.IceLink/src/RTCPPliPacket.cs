namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Picture loss indication (PLI) message.
	/// </summary>
	public class RTCPPliPacket : RTCPPsPacket
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public RTCPPliPacket()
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
				return 1;
			}
		}

		/// <summary>
		/// Deserialize the FCI.
		/// </summary>
		protected internal override void DeserializeFCI()
		{
		}

		/// <summary>
		/// Serialize the FCI.
		/// </summary>
		protected internal override void SerializeFCI()
		{
			// PLI carries no FCI, but the base appends FCIPayload, so an empty array is set rather
			// than leaving it null.
			base.FCIPayload = new byte[0];
		}
	}
}
