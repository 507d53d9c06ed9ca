/*
 * Turns RTP audio received on a link into audio frames raised as if they were captured locally.
 * Start subscribes to the link's RTP and RTCP events and Stop unsubscribes. Each RTP packet may be
 * dropped or delayed for testing. If it then matches this audio stream index and capture is not
 * muted, it passes through the jitter buffer for its payload type, gets silent frames for sequence
 * gaps, and is depacketized and decoded by the codec with that payload type. RTCP goes to every
 * codec and to the render provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.IceLink.WebRTC
{
	internal class RemoteAudioCaptureProvider : AudioCaptureProvider
	{
		#region Fields
		/// <summary>
		/// Percent chances from 0 to 100, clamped by the setters, used to drop or delay incoming
		/// packets.
		/// </summary>
		private int _DropPacketProbability;
		private int _DelayPacketProbability;
		private int _DelayPacketMaximum;
		private SingleAction<LinkReceiveRTPArgs> OnLinkReceiveRTPEvent;
		private SingleAction<LinkReceiveRTCPArgs> OnLinkReceiveRTCPEvent;
		/// <summary>
		/// DateTime ticks are 100 ns, so a 20 ms delay becomes 200000 ticks.
		/// </summary>
		private static readonly int TicksPerMillisecond = 10000;
		/// <summary>
		/// Both maps are keyed by the payload type as a string; a payload type with no entry skips
		/// the jitter buffer and is not decoded.
		/// </summary>
		private Dictionary<string, AudioCodec> CodecHash = new Dictionary<string, AudioCodec>();
		private Dictionary<string, RemoteCaptureJitterBuffer> JitterBufferHash = new Dictionary<string, RemoteCaptureJitterBuffer>();
		private List<RemoteCaptureDelayedReceiveArgs> DelayedReceives = new List<RemoteCaptureDelayedReceiveArgs>();
		/// <summary>
		/// These describe the last decoded frame and stay -1 until one decodes, which turns loss
		/// concealment off.
		/// </summary>
		private int LastFrameLength = -1;
		private int LastFrameBytesPerSample = -1;
		private int LastFrameChannels = -1;
		/// <summary>
		/// Shared by all payload types; -1 means no packet has been seen yet.
		/// </summary>
		private int LastSequenceNumber = -1;
		#endregion
		#region Constructors

		/// <summary>
		/// Builds one codec entry and one jitter buffer per codec; a later codec with the same
		/// payload type replaces the earlier one.
		/// </summary>
		public RemoteAudioCaptureProvider(Link link, Stream negotiatedStream, AudioStream stream, int streamIndex, AudioCodec[] codecs, RemoteAudioRenderProvider renderProvider, int jitterBufferLength, int jitterBufferMaxLength)
			: base()
		{
			Link = link;
			NegotiatedStream = negotiatedStream;
			Stream = stream;
			StreamIndex = streamIndex;
			Codecs = codecs;
			RenderProvider = renderProvider;
			foreach (var codec in codecs)
			{
				CodecHash[codec.PayloadType.ToString()] = codec;
				JitterBufferHash[codec.PayloadType.ToString()] = new RemoteCaptureJitterBuffer("audio", codec.ClockRate, jitterBufferLength, jitterBufferMaxLength);
			}

			// The delegates are stored once so that Stop can remove exactly the instances Start
			// added.
			OnLinkReceiveRTPEvent = new SingleAction<LinkReceiveRTPArgs>(OnLinkReceiveRTP);
			OnLinkReceiveRTCPEvent = new SingleAction<LinkReceiveRTCPArgs>(OnLinkReceiveRTCP);
		}

		#endregion
		#region Properties

		public Link Link
		{
			get;
			private set;
		}

		public Stream NegotiatedStream
		{
			get;
			private set;
		}

		public AudioStream Stream
		{
			get;
			private set;
		}

		public int StreamIndex
		{
			get;
			private set;
		}

		public AudioCodec[] Codecs
		{
			get;
			private set;
		}

		public RemoteAudioRenderProvider RenderProvider
		{
			get;
			private set;
		}

		public int DropPacketProbability
		{
			get
			{
				return _DropPacketProbability;
			}
			set
			{
				_DropPacketProbability = MathAssistant.Max(MathAssistant.Min(value, 100), 0);
			}
		}
		public int DelayPacketProbability
		{
			get
			{
				return _DelayPacketProbability;
			}
			set
			{
				_DelayPacketProbability = MathAssistant.Max(MathAssistant.Min(value, 100), 0);
			}
		}

		public int DelayPacketMaximum
		{
			get
			{
				return _DelayPacketMaximum;
			}
			set
			{
				_DelayPacketMaximum = MathAssistant.Max(value, 0);
			}
		}

		public bool DisablePLC
		{
			get;
			set;
		}
		public bool BypassDecode
		{
			get;
			set;
		}

		public bool DisableJitterBuffer
		{
			get;
			set;
		}

		#endregion
		#region Methods

		public override string GetLabel()
		{
			var codecNames = new List<string>();
			foreach (var codec in Codecs)
			{
				codecNames.Add(codec.EncodingName);
			}
			return string.Format("Remote Audio Capture ({0})", string.Join(", ", codecNames.ToArray()));
		}

		public override void Initialize(AudioCaptureInitializeArgs captureArgs)
		{
			// DO NOTHING.
		}

		public override bool Start()
		{
			// Removing before adding keeps repeated Start calls from subscribing twice.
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
			// A dropped packet also skips the release of delayed packets below, so delayed packets
			// only leave on a later packet that is not dropped.
			if (DropPacketProbability == 0 || !ShouldDropPacket(DropPacketProbability))
			{
				long ticks = DateTime.UtcNow.Ticks;
				if (DelayPacketProbability == 0 || !ShouldDelayPacket(DelayPacketProbability))
				{
					Receive(e);
				}
				else
				{
					// The ready time is the arrival ticks plus the chosen delay in milliseconds
					// times 10000.
					DelayedReceives.Add(new RemoteCaptureDelayedReceiveArgs(e, ticks + (GetPacketDelay(DelayPacketMaximum) * TicksPerMillisecond)));
				}

				// Stepping i back after RemoveAt keeps the next entry from being skipped.
				for (int i = 0; i < DelayedReceives.Count; i++)
				{
					var delayedReceive = DelayedReceives[i];
					if (delayedReceive.IsReady(ticks))
					{
						DelayedReceives.RemoveAt(i);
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
				if (!IsMuted && e.Stream.Type == StreamType.Audio && e.StreamIndex == StreamIndex)
				{
					ProcessJitterBuffer(e.Packet);
				}
			}
			catch (Exception ex)
			{
				Log.Error("Could not capture remote audio frame.", ex);
			}
		}

		private void ProcessJitterBuffer(RTPPacket packet)
		{
			if (DisableJitterBuffer)
			{
				ProcessPacket(packet);
			}
			else
			{
				RemoteCaptureJitterBuffer jitterBuffer = null;
				if (JitterBufferHash.TryGetValue(packet.PayloadType.ToString(), out jitterBuffer))
				{
					// A late packet is refused by Push, but Pull still runs and may release
					// packets already buffered.
					if (!jitterBuffer.Push(packet))
					{
						if (Log.IsDebugEnabled) Log.Debug("Jitter buffer is discarding late packet for audio stream.");
					}
					RTPPacket[] jitterPackets = jitterBuffer.Pull();
					foreach (var jitterPacket in jitterPackets)
					{
						ProcessPacket(jitterPacket);
					}
				}
				else
				{
					ProcessPacket(packet);
				}
			}
		}

		private void ProcessPacket(RTPPacket packet)
		{
			// Concealment frames are raised before the real packet so their timestamps stay in
			// order.
			var skipped = UpdateSequenceNumber(packet);
			if (skipped > 0)
			{
				if (!DisablePLC && LastFrameLength > -1)
				{
					if (Log.IsDebugEnabled) Log.DebugFormat("Adding {0} frames of loss concealment to incoming audio stream. Packet sequence violated.", skipped.ToString());
					// With a 3840-byte last frame, 2 bytes per sample and 2 channels, each frame
					// is 960 samples.
					var lastSampleCount = LastFrameLength / (LastFrameBytesPerSample * LastFrameChannels);
					for (int i = 0; i < skipped; i++)
					{
						// With 2 skipped packets the offsets are -2 and -1, so the zero-filled
						// frames are stamped 1920 and 960 samples before the packet.
						int offsetIndex = i - skipped;
						RaiseFrame(new AudioBuffer(new byte[LastFrameLength])
						{
							PresentationTimestamp = packet.Timestamp + (offsetIndex * lastSampleCount)
						});
					}
				}
			}
			ReceivePacket(packet);
		}

		/// <summary>
		/// Returns 0 for the first packet and for a repeat of the last sequence number; otherwise
		/// one less than the delta, so consecutive packets give 0.
		/// </summary>
		private int UpdateSequenceNumber(RTPPacket packet)
		{
			int skipped = 0;
			if (LastSequenceNumber != packet.SequenceNumber)
			{
				if (LastSequenceNumber > -1)
				{
					var delta = RTPPacket.GetSequenceNumberDelta(packet.SequenceNumber, LastSequenceNumber);
					skipped = delta - 1;
				}
				LastSequenceNumber = packet.SequenceNumber;
			}
			return skipped;
		}

		private void ReceivePacket(RTPPacket packet)
		{
			AudioCodec codec = null;
			if (CodecHash.TryGetValue(packet.PayloadType.ToString(), out codec))
			{
				var encodedFrameData = codec.Depacketize(packet);
				if (encodedFrameData != null)
				{
					// Raises the depacketized bytes marked as encoded and leaves the last-frame
					// fields unchanged.
					if (BypassDecode)
					{
						RaiseFrame(new AudioBuffer(encodedFrameData)
						{
							PresentationTimestamp = packet.Timestamp,
							Encoded = true
						});
					}
					else
					{
						// DecodeInternal returns null while the codec is being destroyed or when
						// decoding throws, and then nothing is raised.
						var frame = codec.DecodeInternal(encodedFrameData);
						if (frame != null)
						{
							frame.PresentationTimestamp = packet.Timestamp;
							// These values size the concealment frames for the next sequence gap.
							LastFrameLength = frame.Length;
							LastFrameBytesPerSample = codec.BytesPerSample;
							LastFrameChannels = codec.Channels;
							// Buffers that the decoder returns alongside the frame are raised
							// first.
							if (frame.PreviousBuffers != null)
							{
								foreach (var previousBuffer in frame.PreviousBuffers)
								{
									RaiseFrame(previousBuffer);
								}
							}
							RaiseFrame(frame);
						}
					}
				}
			}
		}

		private void OnLinkReceiveRTCP(LinkReceiveRTCPArgs e)
		{
			try
			{
				// Codecs see RTCP only while unmuted, but the render provider gets it either way.
				if (e.Stream.Type == StreamType.Audio)
				{
					if (!IsMuted)
					{
						foreach (var codec in Codecs)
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
				Log.Error("Could not capture remote audio RTCP frame.", ex);
			}
		}

		/// <summary>
		/// Each codec is destroyed in its own try, so one failure does not stop the rest.
		/// </summary>
		public override void Destroy()
		{
			foreach (var codec in Codecs)
			{
				Log.InfoFormat("Destroying audio decoder: {0}", codec.Key);
				try
				{
					codec.DestroyInternal();
				}
				catch (Exception ex)
				{
					Log.Error(string.Format("Could not destroy audio decoder: {0}", codec.Key), ex);
				}
			}
		}

		public override string[] GetDeviceNames()
		{
			// The only device reported is the link's peer ID.
			if (Link == null)
			{
				return new string[] { };
			}
			else
			{
				return new string[] { Link.PeerId };
			}
		}

		#endregion
	}
}
