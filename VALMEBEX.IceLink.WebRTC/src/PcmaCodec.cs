using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// The G.711 A-law codec (PCMA): 8 kHz mono, one byte per 16-bit PCM sample.
	/// </summary>
	public class PcmaCodec : G711Codec
	{
		/// <summary>
		/// Compresses a sample: sign bit, 3-bit segment and 4-bit step of the 13-bit magnitude,
		/// with the even bits inverted (XOR 0x55) as A-law sends them.
		/// </summary>
		protected override byte EncodeSample(short sample)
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
		protected override short DecodeSample(byte encoded)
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
