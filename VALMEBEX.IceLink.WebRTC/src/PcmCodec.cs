using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// An Android PCM codec.
	/// </summary>
	public class PcmCodec : AudioCodec
	{
		private BasicAudioPadep Padep;

		/// <summary>
		/// Creates a new Android PCM codec.
		/// </summary>
		public PcmCodec() : base(20)
		{
			Padep = new BasicAudioPadep();
		}

		/// <summary>
		/// Encodes audio.
		/// </summary>
		/// <param name="frame">The audio frame.</param>
		/// <returns>The encoded frame.</returns>
		public override byte[] Encode(AudioBuffer frame)
		{
			// The frame's own array is returned when it is exactly the used region, which avoids a
			// copy. The caller then shares that array.
			if (frame.Index == 0 && frame.Data.Length == frame.Length)
			{
				return frame.Data;
			}
			else
			{
				return BitAssistant.SubArray(frame.Data, frame.Index, frame.Length);
			}
		}

		/// <summary>
		/// Decodes audio.
		/// </summary>
		/// <param name="encodedFrame">The encoded audio frame.</param>
		/// <returns>The audio buffer.</returns>
		public override AudioBuffer Decode(byte[] encodedFrame)
		{
			// PCM needs no decoding; the bytes become the buffer as they are.
			var frame = new AudioBuffer(encodedFrame);
			return frame;
		}

		/// <summary>
		/// Packetizes encoded audio.
		/// </summary>
		/// <param name="encodedFrame">The encoded audio frame.</param>
		/// <returns>The RTP packets.</returns>
		public override RTPPacket[] Packetize(byte[] encodedFrame)
		{
			return Padep.Packetize(encodedFrame, ClockRate, PacketTime, ResetTimestamp);
		}

		/// <summary>
		/// Depackages an RTP packet.
		/// </summary>
		/// <param name="packet">The RTP packet.</param>
		/// <returns>The codec data.</returns>
		public override byte[] Depacketize(RTPPacket packet)
		{
			return Padep.Depacketize(packet);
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
