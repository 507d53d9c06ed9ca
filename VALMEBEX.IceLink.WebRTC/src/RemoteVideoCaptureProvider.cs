/*
 * Turns RTP video arriving on a Link into frames raised through the video capture base class.
 * Start subscribes to the link's RTP and RTCP events, and Stop removes those handlers. Each RTP
 * packet may be dropped or held back by the simulation settings, is filtered by stream, and is
 * then passed through the NACK buffer (ordering and retransmission requests), FEC/RED handling,
 * and the jitter buffer. ReceivePacket then depacketizes and decodes it. Picture loss indications
 * (PLI) request keyframes when packets are lost or the decoder needs one. RTCP is passed to every
 * codec and to the render provider.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	internal class RemoteVideoCaptureProvider : VideoCaptureProvider
	{
		public RemoteVideoCaptureProvider(Link link, Stream negotiatedStream, VideoStream stream, int streamIndex, VideoCodec[] codecs, RemoteVideoRenderProvider renderProvider, int jitterBufferLength, int jitterBufferMaxLength, int nackBufferLength)
		{
			Link = link;
			NegotiatedStream = negotiatedStream;
			Stream = stream;
			StreamIndex = streamIndex;
			Codecs = codecs;
			RenderProvider = renderProvider;
			NackBufferLength = nackBufferLength;
			// Codecs are keyed by the payload type's string form. RED and ULPFEC payload types are
			// matched by encoding name, ignoring case; if several codecs match, the last one wins.
			foreach (VideoCodec codec in codecs)
			{
				CodecHash[codec.PayloadType.ToString()] = codec;
				if (codec.EncodingName.ToLower() == VideoStream.RedEncodingName.ToLower())
				{
					RedPayloadType = codec.PayloadType;
				}
				if (codec.EncodingName.ToLower() == VideoStream.UlpFecEncodingName.ToLower())
				{
					FecPayloadType = codec.PayloadType;
				}
			}
			// The NACK buffer holds twice NackBufferLength slots. ProcessNackBuffer flushes once a
			// gap grows past NackBufferLength, so slots for the pending window are not reused
			// while still needed.
			NackBuffer = new RemoteCaptureNackBuffer("video", NackBufferLength * 2);
			JitterBuffer = new RemoteCaptureJitterBuffer("video", 90000, jitterBufferLength, jitterBufferMaxLength);
			FecReceiver = new FecReceiver(FecReceiverCallback);
			// The handler delegates are kept in fields so that Start and Stop subscribe and
			// unsubscribe the same delegate objects.
			OnLinkReceiveRTPEvent = OnLinkReceiveRTP;
			OnLinkReceiveRTCPEvent = OnLinkReceiveRTCP;
		}

		public Link Link { get; private set; }
		public Stream NegotiatedStream { get; private set; }
		public VideoStream Stream { get; private set; }
		public int StreamIndex { get; private set; }
		public VideoCodec[] Codecs { get; private set; }
		public RemoteVideoRenderProvider RenderProvider { get; private set; }

		private Dictionary<string, VideoCodec> CodecHash = new Dictionary<string, VideoCodec>();
		private List<RemoteCaptureDelayedReceiveArgs> DelayedReceives = new List<RemoteCaptureDelayedReceiveArgs>();
		private int _DropPacketProbability;
		public int DropPacketProbability
		{
			get { return _DropPacketProbability; }
			set { _DropPacketProbability = MathAssistant.Max(MathAssistant.Min(value, 100), 0); }
		}
		private int _DelayPacketProbability;
		public int DelayPacketProbability
		{
			get { return _DelayPacketProbability; }
			set { _DelayPacketProbability = MathAssistant.Max(MathAssistant.Min(value, 100), 0); }
		}
		private int _DelayPacketMaximum;
		public int DelayPacketMaximum
		{
			get { return _DelayPacketMaximum; }
			set { _DelayPacketMaximum = MathAssistant.Max(value, 0); }
		}
		public bool DisablePLI { get; set; }
		public bool BypassDecode { get; set; }
		public bool DisableJitterBuffer { get; set; }
		public bool DisableNackBuffer { get; set; }
		/// <summary>
		/// When enabled, decoding is held back until a keyframe arrives. Non-keyframes seen in that
		/// state trigger PLI requests instead of decoding.
		/// </summary>
		private bool _DelayDecodeOnPendingKeyFrame = true;
		public bool DelayDecodeOnPendingKeyFrame
		{
			get { return _DelayDecodeOnPendingKeyFrame; }
			set { _DelayDecodeOnPendingKeyFrame = value; }
		}
		public int NackBufferLength { get; set; }
		private volatile bool KeyFrameReceived;
		private bool DelayDecode
		{
			get
			{
				return DelayDecodeOnPendingKeyFrame && !KeyFrameReceived;
			}
		}

		private SingleAction<LinkReceiveRTPArgs> OnLinkReceiveRTPEvent;
		private SingleAction<LinkReceiveRTCPArgs> OnLinkReceiveRTCPEvent;

		public override string GetLabel()
		{
			List<string> encodingNames = new List<string>();
			foreach (VideoCodec codec in Codecs)
			{
				encodingNames.Add(codec.EncodingName);
			}
			return string.Format("Remote Video Capture ({0})", string.Join(", ", encodingNames.ToArray()));
		}

		public override void Initialize(VideoCaptureInitializeArgs captureArgs)
		{
		}
		public override bool Start()
		{
			// The handlers are removed before being added, so calling Start more than once never
			// registers them twice.
			Link.OnReceiveRTP -= OnLinkReceiveRTPEvent;
			Link.OnReceiveRTCP -= OnLinkReceiveRTCPEvent;
			Link.OnReceiveRTP += OnLinkReceiveRTPEvent;
			Link.OnReceiveRTCP += OnLinkReceiveRTCPEvent;
			return true;
		}
		public override void Stop()
		{
			Link.OnReceiveRTP -= OnLinkReceiveRTPEvent;
			Link.OnReceiveRTCP -= OnLinkReceiveRTCPEvent;
		}

		private void OnLinkReceiveRTP(LinkReceiveRTPArgs e)
		{
			if (DropPacketProbability == 0 || !ShouldDropPacket(DropPacketProbability))
			{
				long timestamp = DateTime.UtcNow.Ticks;
				if (DelayPacketProbability == 0 || !ShouldDelayPacket(DelayPacketProbability))
				{
					Receive(e);
				}
				else
				{
					// The release time is in ticks: the current ticks plus the delay in
					// milliseconds times 10,000. Held packets are checked only when a later packet
					// gets past the drop check.
					DelayedReceives.Add(new RemoteCaptureDelayedReceiveArgs(e, timestamp + (GetPacketDelay(DelayPacketMaximum) * TicksPerMillisecond)));
				}
				for (int i = 0; i < DelayedReceives.Count; i++)
				{
					RemoteCaptureDelayedReceiveArgs delayedReceive = DelayedReceives[i];
					if (delayedReceive.IsReady(timestamp))
					{
						DelayedReceives.RemoveAt(i);
						// Stepping back after RemoveAt keeps the entry that slides into slot i
						// from being skipped.
						i--;
						Receive(delayedReceive.ReceiveArgs);
					}
				}
			}
		}
		private void Receive(LinkReceiveRTPArgs e)
		{
			try
			{
				if (!IsMuted && e.Stream.Type == StreamType.Video && e.StreamIndex == StreamIndex)
				{
					// The link's round-trip time for this media index sets the NACK retransmission
					// timeout.
					ProcessNackBuffer(e.Packet, e.Link.RoundTripTime[e.MediaIndex]);
				}
			}
			catch (Exception ex)
			{
				Log.Error("Could not capture remote video frame.", ex);
			}
		}

		private RemoteCaptureNackBuffer NackBuffer;
		private RemoteCaptureJitterBuffer JitterBuffer;
		private int NextNackBufferSequenceNumber = -1;
		private const int TicksPerMillisecond = 10 * 1000;
		private double VarianceEstimator = -1;
		private double SmoothedVarianceEstimator = -1;
		private double SmoothedVarianceEstimatorBetaValue = 0.25;
		private double LastRoundTripTime = -1;
		private void ProcessNackBuffer(RTPPacket packet, double roundTripTime)
		{
			if (DisableNackBuffer)
			{
				ProcessFec(packet);
			}
			else
			{
				#region Update short variance estimator

				// The first sample seeds the smoothed variance with half the RTT. Each later
				// sample blends the absolute RTT change at 25% into the old value at 75%. For
				// example, with an RTT of 0.1 the estimate starts at 0.05 and the timeout is (0.1
				// + 4 × 0.05) × 1000 = 300. If the next RTT is 0.14, the estimate becomes 0.0475
				// and the timeout 330.
				if (SmoothedVarianceEstimator == -1)
				{
					SmoothedVarianceEstimator = roundTripTime / 2;
				}
				else
				{
					VarianceEstimator = MathAssistant.Abs(roundTripTime - LastRoundTripTime);
					SmoothedVarianceEstimator = (1 - SmoothedVarianceEstimatorBetaValue) * SmoothedVarianceEstimator + SmoothedVarianceEstimatorBetaValue * VarianceEstimator;
				}
				LastRoundTripTime = roundTripTime;
				NackBuffer.RetransmissionTimeout = (int)((roundTripTime + (4 * SmoothedVarianceEstimator)) * 1000);

				#endregion

				if (NextNackBufferSequenceNumber == -1)
				{
					NextNackBufferSequenceNumber = packet.SequenceNumber;
				}
				int nackBufferDelta = RTPPacket.GetSequenceNumberDelta(packet.SequenceNumber, NextNackBufferSequenceNumber);
				// The gap is too large to wait out. Each sequence number in the gap is read once
				// with no timestamp, any buffered packets are forwarded, any NACKs produced are
				// discarded, and reading resumes at the new packet.
				if (nackBufferDelta > NackBufferLength)
				{
					for (int i = 0; i < nackBufferDelta; i++)
					{
						RTCPGenericNackPacket nackPacket = null;
						RTPPacket nackedPacket = NackBuffer.Read((NextNackBufferSequenceNumber + i) % 65536, -1, out nackPacket);
						if (nackedPacket != null)
						{
							ProcessFec(nackedPacket);
						}
					}
					NextNackBufferSequenceNumber = packet.SequenceNumber;
				}
				if (!NackBuffer.Write(packet))
				{
					if (Log.IsDebugEnabled) Log.Debug("NACK buffer is discarding stale/duplicate packet for video stream.");
				}
				RTCPGenericNackPacket nackPacket2 = null;
				// This loop releases consecutive packets starting at NextNackBufferSequenceNumber.
				// It stops at the first gap. At that gap, Read may return a NACK to send, or
				// nothing if the gap is beyond the highest packet written or a NACK was sent
				// recently.
				while (true)
				{
					RTPPacket nackedPacket = NackBuffer.Read(NextNackBufferSequenceNumber, packet.Timestamp, out nackPacket2);
					if (nackedPacket == null)
					{
						if (nackPacket2 != null)
						{
							Link.SendRTCP(Stream, nackPacket2);

							#region Log NACKs

							// NACKs are counted only while debug logging is on. A summary line is
							// logged once more than NackReportingInterval (1000 ms) has passed.
							if (Log.IsDebugEnabled)
							{
								NacksSentDuringInterval++;
								if (LastNackReportTicks == -1)
								{
									LastNackReportTicks = DateTime.UtcNow.Ticks;
								}
								long now = DateTime.UtcNow.Ticks;
								long deltaMilliseconds = (now - LastNackReportTicks) / TicksPerMillisecond;
								if (deltaMilliseconds > NackReportingInterval)
								{
									Log.DebugFormat("Sent {0} generic NACKs in the last {1}ms.", NacksSentDuringInterval.ToString(), deltaMilliseconds.ToString());
									NacksSentDuringInterval = 0;
									LastNackReportTicks = now;
								}
							}

							#endregion
						}
						break;
					}
					NextNackBufferSequenceNumber = (nackedPacket.SequenceNumber + 1) % 65536;
					ProcessFec(nackedPacket);
				}
			}
		}

		private int RedPayloadType;
		private int FecPayloadType;
		private FecReceiver FecReceiver;
		private int NacksSentDuringInterval;
		private int NackReportingInterval = 1000;
		private long LastNackReportTicks = -1;
		private void ProcessFec(RTPPacket packet)
		{
			if (packet.PayloadType == RedPayloadType)
			{
				try
				{
					byte[] bytes = packet.GetBytes();
					// The RED packet's full bytes go to FecReceiver, along with the RTP header
					// length and the FEC payload type. The FEC payload type is needed to tell FEC
					// blocks from media blocks.
					if (!FecReceiver.AddReceivedRedPacket(RTPPacket.HeaderLength, packet.SequenceNumber, bytes, bytes.Length, FecPayloadType))
					{
						Log.Warn("Could not add received RED packet for video stream.");
					}
					else
					{
						if (FecReceiver.LastPacketReceivedSoloFec)
						{
							ProcessJitterBuffer(packet);
						}
						if (!FecReceiver.ProcessReceivedFec())
						{
							Log.Warn("Could not process received FEC for video stream.");
						}
					}
				}
				catch (Exception ex)
				{
					Log.Error("An exception occurred while processing a RED packet.", ex);
				}
			}
			else
			{
				ProcessJitterBuffer(packet);
			}
		}
		/// <summary>
		/// FecReceiver calls this with raw packets; the recovered flag is not used here. Each raw
		/// packet that parses as RTP joins the same jitter buffer path as directly received
		/// packets.
		/// </summary>
		private void FecReceiverCallback(FecRawPacket raw, bool recovered)
		{
			RTPPacket packet = RTPPacket.ParseBytes(raw.Data, raw.Length);
			if (packet != null)
			{
				ProcessJitterBuffer(packet);
			}
		}

		private void ProcessJitterBuffer(RTPPacket packet)
		{
			if (DisableJitterBuffer)
			{
				ReceivePacket(packet);
			}
			else
			{
				// The jitter buffer is pulled even when the push is rejected, so any packets
				// already due are still delivered in order.
				if (!JitterBuffer.Push(packet))
				{
					if (Log.IsDebugEnabled) Log.Debug("Jitter buffer is discarding late packet for video stream.");
				}
				RTPPacket[] packets = JitterBuffer.Pull();
				foreach (RTPPacket outgoingPacket in packets)
				{
					ReceivePacket(outgoingPacket);
				}
			}
		}

		/// <summary>
		/// This field is static, so the one-second PLI throttle is shared by every instance in the
		/// process.
		/// </summary>
		private static long LastPLITimestamp = -1L;
		private int LastSequenceNumber = -1;
		private int UpdateSequenceNumber(RTPPacket packet)
		{
			int lostPacketsSinceLastReceived = 0;
			// A repeat of the last sequence number and the first packet both count as no loss.
			// Otherwise, a delta of 3 from the last number counts 2 packets as lost.
			if (LastSequenceNumber != packet.SequenceNumber)
			{
				if (LastSequenceNumber > -1)
				{
					int sequenceNumberDelta = RTPPacket.GetSequenceNumberDelta(packet.SequenceNumber, LastSequenceNumber);
					lostPacketsSinceLastReceived = sequenceNumberDelta - 1;
				}
				LastSequenceNumber = packet.SequenceNumber;
			}
			return lostPacketsSinceLastReceived;
		}

		private bool IsKeyFrame(string codecEncodingName, byte[] encodedFrame)
		{
			// VP8 and H.264 frames are inspected by their depacketizer helpers. JPEG frames always
			// count as keyframes.
			if ((codecEncodingName.ToLower() == VideoStream.Vp8EncodingName.ToLower() && Vp8Padep.IsKeyFrame(encodedFrame))
				|| (codecEncodingName.ToLower() == VideoStream.H264EncodingName.ToLower() && H264Padep.IsKeyFrame(encodedFrame))
				|| codecEncodingName.ToLower() == VideoStream.JpegEncodingName.ToLower()) // every JPEG frame stands alone
			{
				return true;
			}
			return false;
		}

		private void ReceiveKeyFrame()
		{
			KeyFrameReceived = true; // No longer delay decoding packets.
			// Clearing the timestamp lets the next PLI go out at once instead of waiting out the
			// throttle.
			LastPLITimestamp = -1;
		}

		private void ReceivePacket(RTPPacket packet)
		{
			int lostPacketsSinceLastReceived = UpdateSequenceNumber(packet);

			if (lostPacketsSinceLastReceived > 0 && !DisablePLI)
			{
				SendPLI("Packet sequence violated.");
			}

			VideoCodec codec = null;
			// Packets whose payload type matches no negotiated codec are dropped without notice.
			// Depacketize returns null until it has a complete frame.
			if (CodecHash.TryGetValue(packet.PayloadType.ToString(), out codec))
			{
				byte[] videoEncodedFrame = codec.Depacketize(packet);
				if (videoEncodedFrame != null)
				{
					if (DelayDecode)
					{
						if (IsKeyFrame(codec.EncodingName, videoEncodedFrame))
						{
							ReceiveKeyFrame();
						}
						else
						{
							SendPLI("Pending keyframe required.");
						}
					}

					// Bypass mode raises the encoded frame with zero dimensions and the RTP
					// timestamp. It does this even while a keyframe is pending.
					if (BypassDecode)
					{
						RaiseFrame(new VideoBuffer(0, 0, new VideoPlane(videoEncodedFrame))
						{
							PresentationTimestamp = packet.Timestamp,
							Encoded = true
						});
					}
					else if (!DelayDecode)
					{
						VideoBuffer decodedBuffer = codec.DecodeInternal(videoEncodedFrame);
						if (decodedBuffer != null)
						{
							decodedBuffer.PresentationTimestamp = packet.Timestamp;
							if (decodedBuffer.PreviousBuffers != null)
							{
								// Frames the decoder returns in PreviousBuffers are raised before
								// the current frame, which keeps output in order.
								foreach (VideoBuffer buffer in decodedBuffer.PreviousBuffers)
								{
									RaiseFrame(buffer);
								}
							}
							RaiseFrame(decodedBuffer);
						}
						if (codec.DecoderNeedsKeyFrame())
						{
							SendPLI("Decoder needs keyframe.");
						}						
					}
				}
			}
		}

		internal void SendPLI(string reason)
		{
			long now = DateTime.UtcNow.Ticks;
			long lastTime = LastPLITimestamp;
			// A PLI is sent at most once per 10,000,000 ticks (one second). KeyFrameReceived is
			// cleared even when the send is skipped. As a result, with
			// DelayDecodeOnPendingKeyFrame on, any PLI request pauses decoding until a keyframe
			// arrives.
			if (lastTime == -1 || now - lastTime > (1000L * 10000L))
			{
				Log.InfoFormat("Sending PLI for video stream. {0}", reason);

				Link.SendRTCP(Stream, new RTCPPliPacket());
				LastPLITimestamp = now;
			}
			KeyFrameReceived = false;
		}

		private void OnLinkReceiveRTCP(LinkReceiveRTCPArgs e)
		{
			try
			{
				if (e.Stream.Type == StreamType.Video)
				{
					// Codecs get RTCP only while unmuted. The render provider gets every video
					// RTCP batch.
					if (!IsMuted)
					{
						foreach (VideoCodec codec in Codecs)
						{
							codec.ProcessRTCP(e.Packets);
						}
					}
					if (RenderProvider != null)
					{
						RenderProvider.EnqueueRtcpPackets(e.Packets);						
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("Could not capture remote video RTCP frame.", ex);
			}
		}

		public override void Destroy()
		{
			foreach (VideoCodec codec in Codecs)
			{
				Log.InfoFormat("Destroying video decoder: {0}", codec.Key);
				// Each decoder is destroyed in its own try block, so one failure is logged without
				// stopping the rest.
				try
				{
					codec.DestroyInternal();
				}
				catch (Exception ex)
				{
					Log.Error(string.Format("Could not destroy video decoder: {0}", codec.Key), ex);
				}
			}
		}
				
		public override object GetPreviewControl()
		{
			return null;
		}

		public override string[] GetDeviceNames()
		{
			if (Link == null)
			{
				return new string[0];
			}
			// The remote peer's ID is reported as the single device name.
			return new string[] { Link.PeerId };
		}

		public override int GetFrontDeviceNumber()
		{
			return 0;
		}

		public override int GetRearDeviceNumber()
		{
			return 0;
		}
	}
}
