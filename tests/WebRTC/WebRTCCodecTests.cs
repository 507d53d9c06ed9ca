/*
 * Tests the audio and video codec pieces without any network: G.711 round trips of a tone at a
 * loud and a quiet level, H.264 splitting of a start-code frame into NAL units, H.264 and VP8
 * fragments whose sequence numbers wrap from 65535 to 0, RED packets built and parsed, and the FEC
 * self-tests.
 */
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
			// 160 samples at 8 kHz are 20 ms; a 1 kHz tone takes 8 samples per period.
			short[] samples = new short[160];
			for (int i = 0; i < samples.Length; i++)
			{
				samples[i] = (short)(amplitude * Math.Sin(2 * Math.PI * 1000 * i / 8000.0));
			}
			return new AudioBuffer(AudioBuffer.BinaryFromShorts(samples));
		}

		private static void AssertToneSurvives(AudioCodec codec, byte silence)
		{
			// 30000 is near full scale and 300 a hundred times quieter, so the SNR check covers
			// both ends of the companding curve.
			foreach (int amplitude in new int[] { 30000, 300 })
			{
				AudioBuffer tone = Tone(amplitude);
				byte[] encoded = codec.Encode(tone);
				// One byte per sample on the wire.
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
					// Signal and error energy are summed over all 160 samples; their ratio gives
					// the SNR in decibels below.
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
		public void H264PacketizeKeepsWholeNalusAfterThreeByteStartCodes()
		{
			byte[] frame = new byte[] {
				0x00, 0x00, 0x00, 0x01, 0x67, 0x42, 0x00, 0x1F, 0xAA,
				0x00, 0x00, 0x01, 0x68, 0xCE, 0x3C, 0x80,
				0x00, 0x00, 0x01, 0x65, 0x88, 0x84, 0x21, 0xA0 };
			// The frame opens with a four-byte start code and has two three-byte ones inside; each
			// NAL unit is expected back without any start code and without bytes of the next unit.
			H264Packet[] packets = H264Packet.Packetize(frame, 0);
			Assert.Equal(3, packets.Length);
			Assert.Equal(new byte[] { 0x67, 0x42, 0x00, 0x1F, 0xAA }, packets[0].GetBytes());
			Assert.Equal(new byte[] { 0x68, 0xCE, 0x3C, 0x80 }, packets[1].GetBytes());
			Assert.Equal(new byte[] { 0x65, 0x88, 0x84, 0x21, 0xA0 }, packets[2].GetBytes());
		}

		[Fact]
		public void H264FrameCompletesAcrossTheSequenceNumberWrap()
		{
			H264Packet first = H264Packet.ParseBytes(new byte[] { 0x7C, 0x85, 0x11, 0x22 });
			// First fragment at 65535, last at 0: the frame is complete only if 0 is taken as
			// following 65535.
			first.SequenceNumber = 65535;
			H264Packet last = H264Packet.ParseBytes(new byte[] { 0x7C, 0x45, 0x33 });
			last.SequenceNumber = 0;
			last.Last = true;
			H264Frame h264Frame = new H264Frame(first);
			h264Frame.Add(last);
			Assert.True(h264Frame.IsComplete);
			Assert.Equal(new byte[] { 0x00, 0x00, 0x00, 0x01, 0x65, 0x11, 0x22, 0x33 }, h264Frame.Assemble());
		}

		[Fact]
		public void Vp8FragmentsAcrossTheSequenceNumberWrapAssemble()
		{
			Vp8FragmentedPacket packet = new Vp8FragmentedPacket(new Vp8Fragment { SequenceNumber = 65535, First = true, Data = new byte[] { 1, 2 } });
			packet.Add(new Vp8Fragment { SequenceNumber = 0, Last = true, Data = new byte[] { 3 } });
			Assert.True(packet.IsComplete);
			Assert.Equal(new byte[] { 1, 2, 3 }, packet.Assemble());
		}

		[Fact]
		public void RedPacketRoundTripsAndReadsTheRedundantBlockLength()
		{
			RedPacket single = new RedPacket(new RedBlock[] { new RedBlock(96, 0, new byte[] { 9, 8, 7 }) });
			byte[] bytes = single.GetBytes();
			// A lone primary block has a one-byte header, its payload type with the top bit clear,
			// then the payload.
			Assert.Equal(new byte[] { 96, 9, 8, 7 }, bytes);
			RedPacket parsed = RedPacket.Parse(bytes);
			Assert.Single(parsed.Blocks);
			Assert.Equal(new byte[] { 9, 8, 7 }, parsed.Block.Payload);

			// Redundant block (RFC 2198): PT 97, timestamp offset 164, whose low bits share a byte with the
			// 10-bit length 2; then the primary block's header, PT 96.
			parsed = RedPacket.Parse(new byte[] { 0x80 | 97, 0x02, 0x90, 0x02, 96, 1, 2, 5, 6, 7 });
			Assert.Equal(2, parsed.Blocks.Length);
			Assert.Equal(164, parsed.Blocks[0].TimestampOffset);
			Assert.Equal(new byte[] { 1, 2 }, parsed.Blocks[0].Payload);
			Assert.Equal(96, parsed.Block.PayloadType);
			Assert.Equal(new byte[] { 5, 6, 7 }, parsed.Block.Payload);
		}

		[Fact]
		public void FecSelfTestsPass()
		{
			// Passes only if both runs return without throwing.
			FecContextTest.RunAll();
			FecReceiverTest.RunAll();
		}
	}
}
