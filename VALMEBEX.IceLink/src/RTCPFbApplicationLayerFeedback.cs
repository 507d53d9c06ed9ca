namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Feedback application layer feedback.
	/// </summary>
	public class RTCPFbApplicationLayerFeedback
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public RTCPFbApplicationLayerFeedback()
		{
		}

		/// <summary>
		/// Get or set the payload.
		/// </summary>
		public byte[] Payload
		{
			// A plain holder for feedback bytes; nothing here bounds or checks the array.
			get;
			set;
		}
	}
}
