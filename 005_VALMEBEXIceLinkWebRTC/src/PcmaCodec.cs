using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// The G.711 A-law codec (PCMA): 8 kHz mono, one byte per 16-bit PCM sample.
	/// </summary>
	public class PcmaCodec : AudioCodec
	{
		private BasicAudioPadep Padep;

		/// <summary>
		/// Creates a new G.711 A-law codec with 20 ms packets.
		/// </summary>
		public PcmaCodec() : base(20)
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
		/// Compresses a sample: sign bit, 3-bit segment and 4-bit step of the 13-bit magnitude,
		/// with the even bits inverted (XOR 0x55) as A-law sends them.
		/// </summary>
		internal static byte EncodeSample(short sample)
		{
			int value = sample >> 3;
			int mask = 0xD5;
			if (value < 0)
			{
				mask = 0x55;
				value = -value - 1;
			}
			int segment = 0;
			while (segment < 8 && value >= (0x20 << segment))
			{
				segment++;
			}
			if (segment >= 8)
			{
				return (byte)(0x7F ^ mask);
			}
			int step = (segment < 2) ? (value >> 1) & 0x0F : (value >> segment) & 0x0F;
			return (byte)(((segment << 4) | step) ^ mask);
		}

		/// <summary>
		/// Expands a sample compressed by <see cref="EncodeSample"/>.
		/// </summary>
		internal static short DecodeSample(byte encoded)
		{
			int value = encoded ^ 0x55;
			int segment = (value & 0x70) >> 4;
			int magnitude = ((value & 0x0F) << 4) + ((segment == 0) ? 8 : 0x108);
			if (segment > 1)
			{
				magnitude <<= segment - 1;
			}
			return (short)(((value & 0x80) != 0) ? magnitude : -magnitude);
		}
	}
}
