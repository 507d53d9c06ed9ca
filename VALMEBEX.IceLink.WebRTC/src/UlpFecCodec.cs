using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// An Android ULPFEC codec.
	/// </summary>
	public class UlpFecCodec : VideoCodec
	{
		/// <summary>
		/// Creates a new Android ULPFEC codec.
		/// </summary>
		public UlpFecCodec()
		{
			
		}

		/// <summary>
		/// Encodes video.
		/// </summary>
		/// <param name="frame">The video frame.</param>
		/// <returns>The encoded frame.</returns>
		public override byte[] Encode(VideoBuffer frame)
		{
			// Every media method returns null; callers must handle null from this codec.
			return null;
		}

		/// <summary>
		/// Decodes video.
		/// </summary>
		/// <param name="encodedFrame">The encoded video frame.</param>
		/// <returns>The video buffer.</returns>
		public override VideoBuffer Decode(byte[] encodedFrame)
		{
			return null;
		}

		/// <summary>
		/// Determines whether or not the decoder needs a key frame.
		/// </summary>
		/// <returns>true if key frame required; false otherwise.</returns>
		public override bool DecoderNeedsKeyFrame()
		{
			// Reports that a key frame is never needed.
			return false;
		}

		/// <summary>
		/// Packetizes encoded video.
		/// </summary>
		/// <param name="encodedFrame">The encoded video frame.</param>
		/// <returns>The RTP packets.</returns>
		public override RTPPacket[] Packetize(byte[] encodedFrame)
		{
			return null;
		}

		/// <summary>
		/// Depackages an RTP packet.
		/// </summary>
		/// <param name="packet">The RTP packet.</param>
		/// <returns>The codec data.</returns>
		public override byte[] Depacketize(RTPPacket packet)
		{
			return null;
		}

		/// <summary>
		/// Handles RTCP packets.
		/// </summary>
		/// <param name="packets">An array of RTCP packets.</param>
		public override void ProcessRTCP(RTCPPacket[] packets)
		{
			// do nothing
		}

		/// <summary>
		/// Performs destroy routing.
		/// </summary>
		public override void Destroy()
		{
			// do nothing
		}
	}
}
