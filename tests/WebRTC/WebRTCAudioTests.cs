/*
 * Tests the audio helpers: the Resampler against a known tone, AudioBuffer conversions between
 * shorts, bytes and floats, and mono/stereo conversion. They also check that an AudioMixer
 * restarted quickly keeps one frame loop, and that MixedAudioCaptureProvider adds its sources
 * sample by sample into a local stream's captured audio. Tone builds both the input and the
 * expected signal.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VALMEBEX.IceLink.WebRTC;
using Xunit;

namespace VALMEBEX.Tests.WebRTC
{
	public class WebRTCAudioTests
	{
		/// <summary>
		/// Builds count samples of 10000·sin(2π·frequency·i/clockRate); for example, 500 Hz at 8000
		/// Hz repeats every 16 samples, with peaks well inside the short range.
		/// </summary>
		private static short[] Tone(int count, int clockRate, double frequency)
		{
			short[] samples = new short[count];
			for (int i = 0; i < count; i++)
			{
				samples[i] = (short)(10000 * Math.Sin(2 * Math.PI * frequency * i / clockRate));
			}
			return samples;
		}

		[Fact]
		public void ResamplerKeepsTheToneAtTheNewRate()
		{
			AudioBuffer buffer = new AudioBuffer(AudioBuffer.BinaryFromShorts(Tone(1600, 8000, 500)));
			Assert.True(new Resampler(8000, 16000).Resample(buffer));
			short[] resampled = AudioBuffer.ShortsFromBinary(buffer.Data, buffer.Index, buffer.Length);
			// 1600 samples at 8 kHz become about 3200 at 16 kHz; the range allows a few samples of
			// difference at the edges.
			Assert.InRange(resampled.Length, 3190, 3210);
			// Away from the edges the output follows the same tone sampled at 16 kHz.
			short[] expected = Tone(resampled.Length, 16000, 500);
			double error = 0;
			int compared = 0;
			// Skipping 400 samples (25 ms at 16 kHz) at each end leaves out the start-up and tail
			// of the resampling; the mean error limit of 500 is 5% of the tone's amplitude.
			for (int i = 400; i < resampled.Length - 400; i++, compared++)
			{
				error += Math.Abs(resampled[i] - expected[i]);
			}
			Assert.True(error / compared < 500, "mean error " + error / compared);
		}

		[Fact]
		public void AudioBufferSampleConversions()
		{
			short[] samples = new short[] { 0, 1, -1, short.MaxValue, short.MinValue, 12345 };
			byte[] binary = AudioBuffer.BinaryFromShorts(samples);
			// Samples are 16-bit little-endian: 12345 is 0x3039 and becomes 39 30, -1 becomes FF
			// FF, and short.MinValue becomes 00 80.
			Assert.Equal(new byte[] { 0, 0, 1, 0, 0xFF, 0xFF, 0xFF, 0x7F, 0x00, 0x80, 0x39, 0x30 }, binary);
			Assert.Equal(samples, AudioBuffer.ShortsFromBinary(binary));
			Assert.Equal(samples, AudioBuffer.ShortsFromFloats(AudioBuffer.FloatsFromShorts(samples)));

			AudioBuffer buffer = new AudioBuffer(AudioBuffer.BinaryFromShorts(new short[] { 100, -300 }));
			Assert.True(buffer.ConvertMonoToStereo());
			Assert.Equal(new short[] { 100, 100, -300, -300 }, AudioBuffer.ShortsFromBinary(buffer.Data, buffer.Index, buffer.Length));
			buffer = new AudioBuffer(AudioBuffer.BinaryFromShorts(new short[] { 100, 300, -100, -301 }));
			Assert.True(buffer.ConvertStereoToMono());
			// Each stereo pair is averaged: (100+300)/2 is 200, and (-100-301)/2 gives -200, not
			// -201, so the halving rounds toward zero.
			Assert.Equal(new short[] { 200, -200 }, AudioBuffer.ShortsFromBinary(buffer.Data, buffer.Index, buffer.Length));
		}

		[Fact]
		public void AudioMixerRestartedWithinAPacketTimeRunsOneLoop()
		{
			AudioMixer mixer = new AudioMixer(8000, 1, 20);
			HashSet<int> threads = new HashSet<int>();
			bool counting = false;
			mixer.OnFrame += (frame) =>
			{
				lock (threads)
				{
					// Thread ids are recorded only after the settling sleep, so a loop that has
					// not yet exited after Stop cannot add its thread.
					if (counting) threads.Add(Thread.CurrentThread.ManagedThreadId);
				}
			};
			Assert.True(mixer.Start());
			Assert.True(mixer.Stop());
			Assert.True(mixer.Start());
			// The first loop wakes within a packet time; from then on only one thread raises frames.
			Thread.Sleep(200);
			lock (threads) counting = true;
			Thread.Sleep(200);
			Assert.True(mixer.Stop());
			// A single thread id means the loop from the first Start stopped raising frames once
			// the mixer was started again.
			lock (threads) Assert.Single(threads);
		}

		[Fact]
		public void MixedAudioCaptureProviderAddsItsSources()
		{
			MixedAudioCaptureProvider mixed = new MixedAudioCaptureProvider();
			LocalMediaStream stream = null;
			// stream is checked right after GetMedia returns, so the test relies on OnSuccess
			// having run by then.
			UserMedia.GetMedia(new GetMediaArgs(true, false)
			{
				AudioCaptureProvider = mixed,
				CreateAudioRenderProvider = (e) => new NullAudioRenderProvider(),
				OnSuccess = (e) => stream = e.LocalStream
			});
			Assert.NotNull(stream);
			int clockRate = mixed.Mixer.ClockRate;
			int channels = mixed.Mixer.Channels;
			short[] mixedSamples = null;
			ManualResetEvent mixedFrame = new ManualResetEvent(false);
			stream.OnAudioCaptured += (s, e) =>
			{
				short[] samples = AudioBuffer.ShortsFromBinary(e.Buffer.Data, e.Buffer.Index, e.Buffer.Length);
				// Silent frames raised before the sources have data are skipped; only the first
				// frame with a nonzero first sample is kept.
				if (samples[0] != 0 && mixedSamples == null)
				{
					mixedSamples = samples;
					mixedFrame.Set();
				}
			};
			// Two sources at the mixer's own rate: the frames must add up sample by sample,
			// carrying across bytes and signs, and clip at the sample range.
			int count = clockRate * channels / 50;
			short[] a = new short[count], b = new short[count];
			for (int i = 0; i < count; i++)
			{
				a[i] = (short)(i % 2 == 0 ? 1000 : 30000);
				b[i] = (short)(i % 2 == 0 ? -3000 : 30000);
			}
			Assert.True(mixed.Mixer.AddSource("a", clockRate, channels));
			Assert.True(mixed.Mixer.AddSource("b", clockRate, channels));
			// Five frames per source are queued, so the mixer has data for several mixed frames.
			for (int n = 0; n < 5; n++)
			{
				mixed.Mixer.AddSourceFrame("a", new AudioBuffer(AudioBuffer.BinaryFromShorts(a)));
				mixed.Mixer.AddSourceFrame("b", new AudioBuffer(AudioBuffer.BinaryFromShorts(b)));
			}
			Assert.True(mixedFrame.WaitOne(3000));
			stream.Stop();
			// 1000 + (-3000) gives -2000, a sign-crossing sum; 30000 + 30000 = 60000 exceeds the
			// range and must clip to 32767.
			Assert.Equal(-2000, mixedSamples[0]);
			Assert.Equal(short.MaxValue, mixedSamples[1]);
		}
	}
}
