using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// The G.711 codecs (PCMU and PCMA): 8 kHz mono, one byte per 16-bit PCM sample. The two
	/// differ only in how a sample is compressed.
	/// </summary>
	public abstract class G711Codec : AudioCodec
	{
		private BasicAudioPadep Padep;

		/// <summary>
		/// Creates a new G.711 codec with 20 ms packets.
		/// </summary>
		protected G711Codec() : base(20)
		{
			Padep = new BasicAudioPadep();
		}

		/// <summary>
		/// Encodes audio.
		/// </summary>
		/// <param name="frame">The audio frame (16-bit little-endian PCM).</param>
		/// <returns>The encoded frame.</returns>
		public override byte[] Encode(AudioBuffer frame)
		{
			byte[] encoded = new byte[frame.Length / 2];
			for (int i = 0; i < encoded.Length; i++)
			{
				int index = frame.Index + i * 2;
				encoded[i] = EncodeSample((short)(frame.Data[index] | (frame.Data[index + 1] << 8)));
			}
			return encoded;
		}

		/// <summary>
		/// Decodes audio.
		/// </summary>
		/// <param name="encodedFrame">The encoded audio frame.</param>
		/// <returns>The audio buffer (16-bit little-endian PCM).</returns>
		public override AudioBuffer Decode(byte[] encodedFrame)
		{
			byte[] data = new byte[encodedFrame.Length * 2];
			for (int i = 0; i < encodedFrame.Length; i++)
			{
				int sample = DecodeSample(encodedFrame[i]);
				data[i * 2] = (byte)sample;
				data[i * 2 + 1] = (byte)(sample >> 8);
			}
			return new AudioBuffer(data);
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

		/// <summary>
		/// Compresses a 16-bit sample to one byte.
		/// </summary>
		protected abstract byte EncodeSample(short sample);

		/// <summary>
		/// Expands a byte compressed by <see cref="EncodeSample"/>.
		/// </summary>
		protected abstract short DecodeSample(byte encoded);
	}
}
