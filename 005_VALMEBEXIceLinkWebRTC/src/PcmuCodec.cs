using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// The G.711 µ-law codec (PCMU): 8 kHz mono, one byte per 16-bit PCM sample.
	/// </summary>
	public class PcmuCodec : AudioCodec
	{
		private BasicAudioPadep Padep;

		/// <summary>
		/// Creates a new G.711 µ-law codec with 20 ms packets.
		/// </summary>
		public PcmuCodec() : base(20)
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
		/// Compresses a sample: sign bit, 3-bit segment (exponent) and 4-bit step, all inverted.
		/// The magnitude is biased by 132 so every segment starts on a power of two.
		/// </summary>
		internal static byte EncodeSample(short sample)
		{
			int value = sample;
			int sign = (value < 0) ? 0x80 : 0;
			if (value < 0)
			{
				value = -value;
			}
			value = MathAssistant.Min(value, 32635) + 132;
			int exponent = 7;
			while (exponent > 0 && (value & (0x80 << exponent)) == 0)
			{
				exponent--;
			}
			int mantissa = (value >> (exponent + 3)) & 0x0F;
			return (byte)~(sign | (exponent << 4) | mantissa);
		}

		/// <summary>
		/// Expands a sample compressed by <see cref="EncodeSample"/>.
		/// </summary>
		internal static short DecodeSample(byte encoded)
		{
			int value = ~encoded & 0xFF;
			int exponent = (value >> 4) & 0x07;
			int magnitude = ((((value & 0x0F) << 3) + 132) << exponent) - 132;
			return (short)(((value & 0x80) != 0) ? -magnitude : magnitude);
		}
	}
}
