/*
 * Drives UserMedia.GetMedia with capture providers that need no hardware and checks the local
 * stream it yields. A helper wires the success and failure callbacks to locals and asserts on them
 * right away, so it relies on GetMedia having reported its result by the time it returns. The
 * tests then follow frames from provider to the stream's captured events through pause, resume and
 * stop, check that null providers raise no frames, and check that screen capture produces frames
 * of the requested size.
 */
using System;
using System.Collections.Generic;
using VALMEBEX.IceLink.WebRTC;
using Xunit;

namespace VALMEBEX.Tests.WebRTC
{
	public class WebRTCLocalMediaTests
	{
		private static LocalMediaStream GetMedia(GetMediaArgs args)
		{
			LocalMediaStream stream = null;
			Exception failure = null;
			args.OnSuccess = (e) => stream = e.LocalStream;
			args.OnFailure = (e) => failure = e.Exception;
			UserMedia.GetMedia(args);
			Assert.Null(failure);
			Assert.NotNull(stream);
			return stream;
		}

		[Fact]
		public void GetMediaWithDirectProvidersDeliversFramesAndPausesAndStops()
		{
			DirectAudioCaptureProvider audio = new DirectAudioCaptureProvider();
			DirectVideoCaptureProvider video = new DirectVideoCaptureProvider();
			LocalMediaStream stream = GetMedia(new GetMediaArgs(true, true)
			{
				AudioCaptureProvider = audio,
				VideoCaptureProvider = video,
				CreateAudioRenderProvider = (e) => new NullAudioRenderProvider()
			});
			List<AudioBuffer> audioFrames = new List<AudioBuffer>();
			List<VideoBuffer> videoFrames = new List<VideoBuffer>();
			bool ended = false;
			stream.OnAudioCaptured += (s, e) => audioFrames.Add(e.Buffer);
			stream.OnVideoCaptured += (s, e) => videoFrames.Add(e.Buffer);
			stream.OnEnded += (s) => ended = true;

			AudioBuffer tone = new AudioBuffer(new byte[1920]);
			VideoBuffer frame = new VideoBuffer(4, 2, new VideoPlane(new byte[4 * 2 * 3]), VideoFormat.RGB);
			// Frames pushed into the direct providers reach the stream's handlers before SendFrame
			// returns, so the counts are checked right after each send without waiting.
			audio.SendFrame(tone);
			video.SendFrame(frame);
			Assert.Single(audioFrames);
			// The video handler receives the very same buffer instance that was sent, not a copy.
			Assert.Same(frame, Assert.Single(videoFrames));

			// Paused capture drops frames; resumed capture delivers them again.
			Assert.True(stream.PauseAudio());
			Assert.True(stream.PauseVideo());
			audio.SendFrame(tone);
			video.SendFrame(frame);
			Assert.Single(audioFrames);
			Assert.Single(videoFrames);
			Assert.True(stream.ResumeAudio());
			Assert.True(stream.ResumeVideo());
			audio.SendFrame(tone);
			video.SendFrame(frame);
			Assert.Equal(2, audioFrames.Count);
			Assert.Equal(2, videoFrames.Count);

			// Stopping raises OnEnded and stops both providers.
			stream.Stop();
			Assert.True(ended);
			Assert.False(audio.IsRunning);
			Assert.False(video.IsRunning);
		}

		[Fact]
		public void GetMediaWithNullProvidersStartsWithoutFrames()
		{
			LocalMediaStream stream = GetMedia(new GetMediaArgs(true, true)
			{
				AudioCaptureProvider = new NullAudioCaptureProvider(),
				VideoCaptureProvider = new NullVideoCaptureProvider(),
				CreateAudioRenderProvider = (e) => new NullAudioRenderProvider(),
				CreateVideoRenderProvider = (e) => new NullVideoRenderProvider()
			});
			int frames = 0;
			stream.OnAudioCaptured += (s, e) => frames++;
			stream.OnVideoCaptured += (s, e) => frames++;
			// The pause gives any background capture time to raise a frame before the count is
			// checked.
			System.Threading.Thread.Sleep(200);
			Assert.Equal(0, frames);
			stream.Stop();
		}

		[Fact]
		public void GetMediaWithScreenCaptureDeliversScreenFrames()
		{
			// Windows Forms under Mono: run with xvfb-run.
			ScreenCaptureProvider screen = new ScreenCaptureProvider(true, new System.Drawing.Rectangle(0, 0, 320, 240));
			LocalMediaStream stream = GetMedia(new GetMediaArgs(false, true)
			{
				VideoCaptureProvider = screen,
				VideoWidth = 320,
				VideoHeight = 240,
				VideoFrameRate = 10
			});
			System.Threading.ManualResetEvent captured = new System.Threading.ManualResetEvent(false);
			VideoBuffer frame = null;
			stream.OnVideoCaptured += (s, e) => { frame = e.Buffer; captured.Set(); };
			// Screen frames arrive from capture running in the background, so the test waits up to
			// five seconds for the first one.
			Assert.True(captured.WaitOne(5000));
			Assert.Equal(320, frame.Width);
			Assert.Equal(240, frame.Height);
			// The check is >= because the plane may hold more than the 230400 bytes that a tightly
			// packed 320x240 RGB frame needs.
			Assert.True(frame.Plane.Data.Length >= 320 * 240 * 3);
			Assert.NotNull(screen.GetPreviewControl());
			stream.Stop();
			Assert.False(screen.IsRunning);
		}
	}
}
