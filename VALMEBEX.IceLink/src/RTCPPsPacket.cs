namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Payload-specific feedback message.
	/// </summary>
	public abstract class RTCPPsPacket : RTCPFeedbackPacket
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="feedbackMessageType">The feedback message type.</param>
		public RTCPPsPacket(byte feedbackMessageType)
			: base(feedbackMessageType)
		{
		}

		/// <summary>
		/// Create a packet.
		/// </summary>
		/// <param name="firstByte">The first byte.</param>
		/// <returns>The packet.</returns>
		public static RTCPPsPacket CreatePacket(byte firstByte)
		{
			// Returns null for any type not listed, so callers must check the result.
			RTCPPsPacket packet = null;
			// The first header byte is matched against each subclass's message type; for example 1
			// gives PLI and 15 gives AFB.
			if (firstByte == RTCPPliPacket.FeedbackMessageTypeByte)
			{
				packet = new RTCPPliPacket();
			}
			else if (firstByte == RTCPSliPacket.FeedbackMessageTypeByte)
			{
				packet = new RTCPSliPacket();
			}
			else if (firstByte == RTCPRpsiPacket.FeedbackMessageTypeByte)
			{
				packet = new RTCPRpsiPacket();
			}
			else if (firstByte == RTCPAfbPacket.FeedbackMessageTypeByte)
			{
				packet = new RTCPAfbPacket();
			}
			return packet;
		}
	}
}
