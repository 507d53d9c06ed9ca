using System;
using VALMEBEX.IceLink.WebRTC;
using Xunit;

namespace VALMEBEX.Tests.WebRTC
{
	public class WebRTCCodecTests
	{
		/// <summary>
		/// 20 ms of a 1 kHz tone at 8 kHz, 16-bit little-endian PCM.
		/// </summary>
		private static AudioBuffer Tone(int amplitude)
		{
			short[] samples = new short[160];
			for (int i = 0; i < samples.Length; i++)
			{
				samples[i] = (short)(amplitude * Math.Sin(2 * Math.PI * 1000 * i / 8000.0));
			}
			return new AudioBuffer(AudioBuffer.BinaryFromShorts(samples));
		}

		private static void AssertToneSurvives(AudioCodec codec, byte silence)
		{
			foreach (int amplitude in new int[] { 30000, 300 })
			{
				AudioBuffer tone = Tone(amplitude);
				byte[] encoded = codec.Encode(tone);
				Assert.Equal(160, encoded.Length);
				// The tone starts at 0: silence has a fixed code word on the wire, which a round trip cannot check.
				Assert.Equal(silence, encoded[0]);
				short[] original = AudioBuffer.ShortsFromBinary(tone.Data);
				short[] decoded = AudioBuffer.ShortsFromBinary(codec.Decode(encoded).Data);
				Assert.Equal(original.Length, decoded.Length);
				double signal = 0, noise = 0;
				for (int i = 0; i < original.Length; i++)
				{
					signal += (double)original[i] * original[i];
					noise += (double)(original[i] - decoded[i]) * (original[i] - decoded[i]);
				}
				// G.711 keeps about 6 bits of precision at every level: well over 25 dB SNR.
				Assert.True(10 * Math.Log10(signal / noise) > 25, codec.GetType().Name + " SNR too low at amplitude " + amplitude);
			}
		}

		[Fact]
		public void G711CodecsCarryATone()
		{
			AssertToneSurvives(new PcmuCodec(), 0xFF);
			AssertToneSurvives(new PcmaCodec(), 0xD5);
		}

		[Fact]
		public void FecSelfTestsPass()
		{
			FecContextTest.RunAll();
			FecReceiverTest.RunAll();
		}
	}
}
