/*
 * Tests media and data end to end between conferences in one process, linked over loopback through
 * forwarded signalling with DTLS certificates generated once for the class. Each test builds its
 * streams and media, then links the peers with LinkUp, which waits for both sides to come up. It
 * then checks what arrives: reliable and RTP data channel messages, a tone through each audio
 * codec, a JPEG frame shown as a bitmap, video under packet loss with FEC or NACK, audio relayed
 * by a distributor from one link to another, and muted or paused audio. Receivers collect samples
 * or count frames under locks, since media arrives on other threads. Every test unlinks its
 * conferences and stops its media in finally.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.WebRTC;
using Xunit;

namespace VALMEBEX.Tests.WebRTC
{
	/// <summary>
	/// Two conferences in one process with host candidates on 127.0.0.1 only, signalling each
	/// other through their own events.
	/// </summary>
	public class WebRTCConferenceTests
	{
		/// <summary>
		/// Milliseconds for each link-up or condition wait.
		/// </summary>
		private const int Wait = 20000;

		/// <summary>
		/// Generated once and shared by every test; in each linked pair the two sides use different
		/// certificates.
		/// </summary>
		private static readonly Certificate CertificateA = Certificate.GenerateCertificate();
		private static readonly Certificate CertificateB = Certificate.GenerateCertificate();

		private class Peer
		{
			public string Id;
			public Conference Conference;
			public ManualResetEventSlim Up = new ManualResetEventSlim();
		}

		private static Peer CreatePeer(string id, VALMEBEX.IceLink.Stream[] streams, Certificate certificate)
		{
			Peer peer = new Peer { Id = id };
			peer.Conference = new Conference(streams);
			peer.Conference.PrivateIPAddresses = new[] { "127.0.0.1" };
			peer.Conference.DtlsCertificate = certificate;
			peer.Conference.OnLinkUp += e => peer.Up.Set();
			return peer;
		}

		private static void LinkUp(Peer a, Peer b)
		{
			InProcess.Forward(a.Conference, a.Id, b.Conference);
			InProcess.Forward(b.Conference, b.Id, a.Conference);
			// Only a starts the link; the two sides are waited on separately so a failure names
			// the side that did not come up.
			Assert.True(a.Conference.Link(b.Id));
			Assert.True(a.Up.Wait(Wait), "offering side did not come up");
			Assert.True(b.Up.Wait(Wait), "answering side did not come up");
		}

		private static bool WaitFor(Func<bool> condition)
		{
			return InProcess.WaitFor(condition, Wait);
		}

		[Fact]
		public void ReliableDataChannelsCarryStringsAndBytesBothWays()
		{
			ReliableDataChannel channelA = new ReliableDataChannel("chat");
			ReliableDataChannel channelB = new ReliableDataChannel("chat");
			List<string> receivedA = new List<string>(), receivedB = new List<string>();
			// String messages arrive with DataString set; byte messages are recorded as a prefix
			// plus their hex, so an empty byte array becomes just "bytes:".
			channelA.OnReceive = e => { lock (receivedA) { receivedA.Add(e.DataString ?? "bytes:" + BitConverter.ToString(e.DataBytes)); } };
			channelB.OnReceive = e => { lock (receivedB) { receivedB.Add(e.DataString ?? "bytes:" + BitConverter.ToString(e.DataBytes)); } };
			Peer a = CreatePeer("a", new VALMEBEX.IceLink.Stream[] { new ReliableDataStream(channelA) }, CertificateA);
			Peer b = CreatePeer("b", new VALMEBEX.IceLink.Stream[] { new ReliableDataStream(channelB) }, CertificateB);
			LinkUp(a, b);
			try
			{
				// Sends before the DCEP open is acknowledged are queued or sent ordered.
				Assert.True(WaitFor(() => a.Conference.SendReliableString(channelA, "hello from a")));
				// b names a as the target peer; a's sends give no peer.
				Assert.True(b.Conference.SendReliableString(channelB, "hello from b", "a"));
				Assert.True(a.Conference.SendReliableBytes(channelA, new byte[] { 1, 2, 3 }));
				// An empty byte array and, next, an empty string are each expected to arrive as a
				// message of their own kind.
				Assert.True(b.Conference.SendReliableBytes(channelB, new byte[0]));
				Assert.True(a.Conference.SendReliableString(channelA, ""));
				Assert.True(WaitFor(() => { lock (receivedB) { return receivedB.Count >= 3; } }), "b received " + string.Join("|", receivedB));
				Assert.True(WaitFor(() => { lock (receivedA) { return receivedA.Count >= 2; } }), "a received " + string.Join("|", receivedA));
				// The expected lists are in send order, so delivery on the channel has to keep
				// that order.
				Assert.Equal(new[] { "hello from a", "bytes:01-02-03", "" }, receivedB);
				Assert.Equal(new[] { "hello from b", "bytes:" }, receivedA);
			}
			finally
			{
				a.Conference.UnlinkAll();
				b.Conference.UnlinkAll();
			}
		}

		[Fact]
		public void RtpDataChannelTextArrivesAtThePeersChannel()
		{
			DataChannelInfo channelA = new DataChannelInfo("chat"), channelB = new DataChannelInfo("chat");
			List<string> receivedB = new List<string>();
			channelB.OnReceive = e => { lock (receivedB) { receivedB.Add(e.Data); } };
			Peer a = CreatePeer("a", new VALMEBEX.IceLink.Stream[] { new DataChannelStream(channelA) }, CertificateA);
			Peer b = CreatePeer("b", new VALMEBEX.IceLink.Stream[] { new DataChannelStream(channelB) }, CertificateB);
			LinkUp(a, b);
			try
			{
				// SendData reports success with a non-negative result; it is retried until the
				// channel can send.
				Assert.True(WaitFor(() => a.Conference.SendData(channelA, "hello over rtp", "b") >= 0), "SendData failed");
				Assert.True(WaitFor(() => { lock (receivedB) { return receivedB.Count > 0; } }), "nothing received");
				Assert.Equal("hello over rtp", receivedB[0]);
			}
			finally
			{
				a.Conference.UnlinkAll();
				b.Conference.UnlinkAll();
			}
		}

		/// <summary>
		/// Collects the audio it is given to play.
		/// </summary>
		private class CollectingAudioRenderProvider : AudioRenderProvider
		{
			/// <summary>
			/// Render is called on media threads while the test reads, so both lock the list.
			/// </summary>
			public List<short> Samples = new List<short>();
			public override void Initialize(AudioRenderInitializeArgs renderArgs) { }
			public override void Render(AudioBuffer frame)
			{
				lock (Samples)
				{
					// Only the part of the frame's data from Index for Length bytes is read, as
					// shorts.
					Samples.AddRange(AudioBuffer.ShortsFromBinary(frame.Data, frame.Index, frame.Length));
				}
			}
			public override void Destroy() { }
		}

		private static LocalMediaStream GetAudioMedia(AudioCaptureProvider capture, AudioRenderProvider render)
		{
			LocalMediaStream stream = null;
			UserMedia.GetMedia(new GetMediaArgs(true, false)
			{
				AudioCaptureProvider = capture,
				CreateAudioRenderProvider = e => render,
				OnSuccess = e => stream = e.LocalStream
			});
			// Holds only if GetMedia has called OnSuccess before it returns.
			Assert.NotNull(stream);
			return stream;
		}

		private static double Rms(IList<short> samples, int from, int count)
		{
			double sum = 0;
			// Covers samples from through from + count - 1; with count zero the result is NaN.
			for (int i = from; i < from + count; i++)
			{
				sum += (double)samples[i] * samples[i];
			}
			return Math.Sqrt(sum / count);
		}

		/// <summary>
		/// Sends 20 ms frames of a 400 Hz tone at the capture rate (48 kHz stereo), in real time.
		/// </summary>
		private static void SendTone(DirectAudioCaptureProvider capture, int frames)
		{
			int clockRate = AudioCodec.CaptureClockRate, channels = AudioCodec.CaptureChannels;
			// One 20 ms frame: at 48 kHz stereo that is 48000 * 2 / 50 = 1920 shorts, 960 per
			// channel.
			short[] samples = new short[clockRate * channels / 50];
			for (int n = 0; n < frames; n++)
			{
				for (int i = 0; i < samples.Length; i++)
				{
					// t is the sample instant counted from the first frame, the same for both
					// interleaved channels, so the sine runs on across frames without a phase
					// jump; in frame 1, short 5 is instant 960 + 2 = 962.
					int t = n * samples.Length / channels + i / channels;
					// Amplitude 8000 gives an RMS of 8000 / sqrt 2, about 5657, the level the
					// tests check for.
					samples[i] = (short)(8000 * Math.Sin(2 * Math.PI * 400 * t / clockRate));
				}
				capture.SendFrame(new AudioBuffer(AudioBuffer.BinaryFromShorts(samples)));
				// Frames go out at the pace a real capture device would produce them.
				Thread.Sleep(20);
			}
		}

		[Fact]
		public void AudioToneArrivesThroughEachRegisteredCodec()
		{
			// PCMU and PCMA are registered by default; L16 (PcmCodec) as a user registers a codec.
			AudioStream.RegisterCodec("L16", 8000, 1, () => new PcmCodec());
			foreach (string codecName in new[] { AudioStream.PcmuEncodingName, AudioStream.PcmaEncodingName, "L16" })
			{
				DirectAudioCaptureProvider captureA = new DirectAudioCaptureProvider();
				CollectingAudioRenderProvider renderB = new CollectingAudioRenderProvider();
				LocalMediaStream mediaA = GetAudioMedia(captureA, new NullAudioRenderProvider());
				LocalMediaStream mediaB = GetAudioMedia(new NullAudioCaptureProvider(), renderB);
				// PCMU and PCMA use their static RTP payload types 0 and 8; L16 is given no
				// payload type here.
				StreamFormat format = (codecName == "L16") ? new StreamFormat(codecName, 8000) : new StreamFormat(codecName == AudioStream.PcmuEncodingName ? 0 : 8, codecName, 8000);
				Peer a = CreatePeer("a", new VALMEBEX.IceLink.Stream[] { new AudioStream(mediaA, true, new[] { format }) }, CertificateA);
				Peer b = CreatePeer("b", new VALMEBEX.IceLink.Stream[] { new AudioStream(mediaB, true, new[] { format }) }, CertificateB);
				LinkUp(a, b);
				try
				{
					// 40 frames are 0.8 s of tone.
					SendTone(captureA, 40);
					Assert.True(WaitFor(() => { lock (renderB.Samples) { return renderB.Samples.Count > 3000; } }), codecName + ": " + renderB.Samples.Count + " samples");
					lock (renderB.Samples)
					{
						// The tone's level (8000 / sqrt 2) comes through within the codec's error.
						double rms = Rms(renderB.Samples, renderB.Samples.Count / 4, renderB.Samples.Count / 2);
						Assert.InRange(rms, 5000, 6300);
					}
				}
				finally
				{
					a.Conference.UnlinkAll();
					b.Conference.UnlinkAll();
					mediaA.Stop();
					mediaB.Stop();
				}
			}
		}

		/// <summary>
		/// Shows remote video and keeps the remote stream it is initialized with.
		/// </summary>
		private class RemoteStreamRenderProvider : PictureBoxVideoRenderProvider
		{
			public RemoteStreamRenderProvider() : base(true) { }
			public MediaStream RemoteStream;
			public override void Initialize(VideoRenderInitializeArgs renderArgs)
			{
				// Kept so the test can subscribe to the remote stream's end once the link is up.
				RemoteStream = renderArgs.RemoteStream;
				base.Initialize(renderArgs);
			}
		}

		[Fact]
		public void JpegVideoArrivesAndIsShownThenUnlinkEndsTheRemoteStream()
		{
			VideoStream.RegisterCodec(VideoStream.JpegEncodingName, 90000, VideoStream.JpegPayloadType, () => new JpegCodec(), true);
			DirectVideoCaptureProvider captureA = new DirectVideoCaptureProvider();
			RemoteStreamRenderProvider renderB = new RemoteStreamRenderProvider();
			LocalMediaStream mediaA = null, mediaB = null;
			UserMedia.GetMedia(new GetMediaArgs(false, true) { VideoCaptureProvider = captureA, CreateVideoRenderProvider = e => new NullVideoRenderProvider(), OnSuccess = e => mediaA = e.LocalStream });
			UserMedia.GetMedia(new GetMediaArgs(false, true) { VideoCaptureProvider = new NullVideoCaptureProvider(), CreateVideoRenderProvider = e => renderB, OnSuccess = e => mediaB = e.LocalStream });
			VideoStream streamB = new VideoStream(mediaB);
			ManualResetEventSlim ended = new ManualResetEventSlim();
			Peer a = CreatePeer("a", new VALMEBEX.IceLink.Stream[] { new VideoStream(mediaA) }, CertificateA);
			Peer b = CreatePeer("b", new VALMEBEX.IceLink.Stream[] { streamB }, CertificateB);
			LinkUp(a, b);
			try
			{
				// A 64x48 frame, left half red, right half blue (GDI byte order: blue, green, red).
				byte[] pixels = new byte[64 * 48 * 3];
				for (int i = 0; i < pixels.Length; i += 3)
				{
					// (i / 3) % 64 is the pixel's column; columns 0 to 31 are the left half.
					bool left = (i / 3) % 64 < 32;
					pixels[i] = (byte)(left ? 0 : 255);
					pixels[i + 2] = (byte)(left ? 255 : 0);
				}
				PictureBoxVideo control = (PictureBoxVideo)renderB.GetControl();
				// Frames are sent again every 50 ms until the control shows an image.
				Assert.True(WaitFor(() =>
				{
					captureA.SendFrame(new VideoBuffer(64, 48, new VideoPlane(pixels), VideoFormat.RGB));
					Thread.Sleep(50);
					return control.Image != null;
				}), "no frame shown");
				System.Drawing.Bitmap shown = (System.Drawing.Bitmap)control.Image;
				Assert.Equal(64, shown.Width);
				// Samples lie 24 pixels from the colour border at column 32, away from JPEG
				// blurring there; the thresholds leave room for compression error.
				System.Drawing.Color leftPixel = shown.GetPixel(8, 24), rightPixel = shown.GetPixel(56, 24);
				Assert.True(leftPixel.R > 200 && leftPixel.B < 60, "left " + leftPixel);
				Assert.True(rightPixel.B > 200 && rightPixel.R < 60, "right " + rightPixel);

				Assert.NotNull(renderB.RemoteStream);
				renderB.RemoteStream.OnEnded += s => ended.Set();
				// Unlinking from a's side is expected to end the remote stream on b.
				Assert.True(a.Conference.Unlink("b"));
				Assert.True(ended.Wait(Wait), "remote stream did not end");
			}
			finally
			{
				a.Conference.UnlinkAll();
				b.Conference.UnlinkAll();
				mediaA.Stop();
				mediaB.Stop();
			}
		}

		/// <summary>
		/// Counts the frames it is given to show.
		/// </summary>
		private class CountingVideoRenderProvider : NullVideoRenderProvider
		{
			public int Count;
			/// <summary>
			/// Render runs on media threads, so the count is increased atomically.
			/// </summary>
			public override void Render(VideoBuffer frame) { Interlocked.Increment(ref Count); }
		}

		private class LossPair
		{
			/// <summary>
			/// Capture feeds A's video; Render counts the frames B shows.
			/// </summary>
			public DirectVideoCaptureProvider Capture = new DirectVideoCaptureProvider();
			public CountingVideoRenderProvider Render = new CountingVideoRenderProvider();
			public LocalMediaStream MediaA, MediaB;
			public Peer A, B;
		}

		private static LossPair LinkLossPair(bool fec, int outgoingDrop, bool nack, int incomingDrop)
		{
			LossPair p = new LossPair();
			UserMedia.GetMedia(new GetMediaArgs(false, true) { VideoCaptureProvider = p.Capture, CreateVideoRenderProvider = e => new NullVideoRenderProvider(), OnSuccess = e => p.MediaA = e.LocalStream });
			UserMedia.GetMedia(new GetMediaArgs(false, true) { VideoCaptureProvider = new NullVideoCaptureProvider(), CreateVideoRenderProvider = e => p.Render, OnSuccess = e => p.MediaB = e.LocalStream });
			// A drops outgoing packets and sends FEC unless it is disabled; B drops incoming
			// packets and keeps a NACK buffer unless it is disabled.
			p.A = CreatePeer("a", new VALMEBEX.IceLink.Stream[] { new VideoStream(p.MediaA) { DisableFEC = !fec, DropPacketProbability = outgoingDrop } }, CertificateA);
			p.B = CreatePeer("b", new VALMEBEX.IceLink.Stream[] { new VideoStream(p.MediaB) { DisableNackBuffer = !nack, IncomingDropPacketProbability = incomingDrop } }, CertificateB);
			LinkUp(p.A, p.B);
			return p;
		}

		[Fact]
		public void FecAndNackRecoverDroppedVideoPackets()
		{
			VideoStream.RegisterCodec(VideoStream.JpegEncodingName, 90000, VideoStream.JpegPayloadType, () => new JpegCodec(), true);
			// A quarter of the packets is dropped: by the sender with FEC (what is never sent cannot
			// be resent), by the receiver with NACK (the sender resends), and by the sender with neither.
			LossPair[] pairs = { LinkLossPair(true, 25, false, 0), LinkLossPair(false, 0, true, 25), LinkLossPair(false, 25, false, 0) };
			try
			{
				// Each 64x48 two-colour JPEG frame fits one packet: a frame is complete when its packet
				// arrives or is recovered.
				byte[] pixels = new byte[64 * 48 * 3];
				for (int i = 0; i < pixels.Length; i += 3)
				{
					// In GDI order the red byte is at i + 2 and the blue at i, so the left half is
					// red and the right half blue.
					pixels[(i / 3) % 64 < 32 ? i + 2 : i] = 255;
				}
				// Sends one frame to every pair about every 10 ms for the given time and returns
				// how many rounds it sent.
				Func<int, int> send = ms =>
				{
					int n = 0;
					for (DateTime end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; n++)
					{
						foreach (LossPair p in pairs)
						{
							p.Capture.SendFrame(new VideoBuffer(64, 48, new VideoPlane(pixels), VideoFormat.RGB));
						}
						Thread.Sleep(10);
					}
					return n;
				};
				// FEC turns on from the third loss report (one a second): the first 3 s are not counted.
				send(3000);
				// Starts each count at minus the frames rendered so far, so adding the later total
				// leaves only the frames rendered during the measured 2 s.
				int[] counted = Array.ConvertAll(pairs, p => -p.Render.Count);
				int sent = send(2000);
				// Lets late, resent and recovered frames arrive before counting.
				Thread.Sleep(500);
				for (int k = 0; k < pairs.Length; k++)
				{
					counted[k] += pairs[k].Render.Count;
				}
				string counts = "FEC, NACK, neither: " + string.Join(", ", counted) + " of " + sent;
				// With 150 frames sent, for example, the FEC and NACK pairs each need at least 50
				// rendered and more than the pair with neither.
				Assert.True(counted[0] >= sent / 3 && counted[0] > counted[2], counts);
				Assert.True(counted[1] >= sent / 3 && counted[1] > counted[2], counts);
			}
			finally
			{
				foreach (LossPair p in pairs)
				{
					p.A.Conference.UnlinkAll();
					p.B.Conference.UnlinkAll();
					p.MediaA.Stop();
					p.MediaB.Stop();
				}
			}
		}

		[Fact]
		public void DistributorForwardsInboundAudioToAnOutboundConference()
		{
			// a's audio reaches the inbound conference, whose stream is the distributor's receive
			// stream; the outbound conference sends the distributor's send stream on to c, so c
			// hears a's tone only through the distributor.
			Distributor distributor = new Distributor(true, false);
			DirectAudioCaptureProvider captureA = new DirectAudioCaptureProvider();
			CollectingAudioRenderProvider renderC = new CollectingAudioRenderProvider();
			LocalMediaStream mediaA = GetAudioMedia(captureA, new NullAudioRenderProvider());
			LocalMediaStream mediaC = GetAudioMedia(new NullAudioCaptureProvider(), renderC);
			Peer a = CreatePeer("a", new VALMEBEX.IceLink.Stream[] { new AudioStream(mediaA) }, CertificateA);
			Peer inbound = CreatePeer("in", new VALMEBEX.IceLink.Stream[] { new AudioStream(distributor.ReceiveMediaStream) }, CertificateB);
			Peer outbound = CreatePeer("out", new VALMEBEX.IceLink.Stream[] { new AudioStream(distributor.GetSendMediaStream()) }, CertificateA);
			Peer c = CreatePeer("c", new VALMEBEX.IceLink.Stream[] { new AudioStream(mediaC) }, CertificateB);
			LinkUp(a, inbound);
			LinkUp(outbound, c);
			try
			{
				// 100 frames are 2 s of tone; c is expected to render more than 4000 samples of
				// it.
				SendTone(captureA, 100);
				Assert.True(WaitFor(() => { lock (renderC.Samples) { return renderC.Samples.Count > 4000; } }), renderC.Samples.Count + " samples");
				lock (renderC.Samples)
				{
					double rms = Rms(renderC.Samples, renderC.Samples.Count / 4, renderC.Samples.Count / 2);
					Assert.InRange(rms, 5000, 6300);
				}
			}
			finally
			{
				a.Conference.UnlinkAll();
				inbound.Conference.UnlinkAll();
				outbound.Conference.UnlinkAll();
				c.Conference.UnlinkAll();
				mediaA.Stop();
				mediaC.Stop();
			}
		}

		[Fact]
		public void MuteAndPauseStopWhatThePeerGetsUntilUndone()
		{
			DirectAudioCaptureProvider captureA = new DirectAudioCaptureProvider();
			CollectingAudioRenderProvider renderB = new CollectingAudioRenderProvider();
			LocalMediaStream mediaA = GetAudioMedia(captureA, new NullAudioRenderProvider());
			LocalMediaStream mediaB = GetAudioMedia(new NullAudioCaptureProvider(), renderB);
			Peer a = CreatePeer("a", new VALMEBEX.IceLink.Stream[] { new AudioStream(mediaA) }, CertificateA);
			Peer b = CreatePeer("b", new VALMEBEX.IceLink.Stream[] { new AudioStream(mediaB) }, CertificateB);
			LinkUp(a, b);
			try
			{
				// Reads the count under the same lock that Render takes.
				Func<int> count = () => { lock (renderB.Samples) { return renderB.Samples.Count; } };
				// Sends 0.4 s of tone and gives the level of the last 0.1 s the peer got (8 kHz);
				// the jitter buffer holds the newest frames back until later ones arrive.
				Func<double> sendAndMeasure = () =>
				{
					int before = count();
					SendTone(captureA, 20);
					// 1600 samples are 0.2 s at 8 kHz.
					Assert.True(WaitFor(() => count() > before + 1600), "peer got too little audio");
					Thread.Sleep(300);
					// 800 samples are the last 0.1 s; the tone gives about 5657 RMS, silence near
					// zero.
					lock (renderB.Samples) { return Rms(renderB.Samples, renderB.Samples.Count - 800, 800); }
				};
				Assert.InRange(sendAndMeasure(), 5000, 6300);

				// Muted: the peer still gets frames, but silent ones.
				Assert.True(mediaA.MuteAudio());
				// Below 100 RMS: frames still arrive, so the wait inside passes, but they carry
				// silence.
				Assert.True(sendAndMeasure() < 100);
				Assert.True(mediaA.UnmuteAudio());
				Assert.InRange(sendAndMeasure(), 5000, 6300);

				// Paused: nothing is sent; resumed: the tone comes again.
				Assert.True(mediaA.PauseAudio());
				// While paused, the peer's sample count must stay the same across 0.4 s of sending
				// and 0.3 s of waiting.
				int mark = count();
				SendTone(captureA, 20);
				Thread.Sleep(300);
				Assert.Equal(mark, count());
				Assert.True(mediaA.ResumeAudio());
				Assert.InRange(sendAndMeasure(), 5000, 6300);
			}
			finally
			{
				a.Conference.UnlinkAll();
				b.Conference.UnlinkAll();
				mediaA.Stop();
				mediaB.Stop();
			}
		}
	}
}
