using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// The G.711 µ-law codec (PCMU): 8 kHz mono, one byte per 16-bit PCM sample.
	/// </summary>
	public class PcmuCodec : G711Codec
	{
		/// <summary>
		/// Compresses a sample: sign bit, 3-bit segment (exponent) and 4-bit step, all inverted.
		/// The magnitude is biased by 132 so every segment starts on a power of two.
		/// </summary>
		protected override byte EncodeSample(short sample)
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
		protected override short DecodeSample(byte encoded)
		{
			int value = ~encoded & 0xFF;
			int exponent = (value >> 4) & 0x07;
			int magnitude = ((((value & 0x0F) << 3) + 132) << exponent) - 132;
			return (short)(((value & 0x80) != 0) ? -magnitude : magnitude);
		}
	}
}
