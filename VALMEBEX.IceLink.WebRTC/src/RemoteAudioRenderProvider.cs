/*
 * Turns locally rendered audio frames into RTP packets sent over a link to one remote peer. The
 * constructor builds a packetizer codec from the registration, and Render passes each encoded
 * chunk of a frame through it. Render then sets timestamps and sequence numbers and hands each
 * packet to SendPacket, which can randomly drop or hold packets before calling Link.SendRTP. Held
 * packets wait in DelayedPackets and go out on later SendPacket calls. A separate locked queue
 * lets RTCP packets be enqueued and later drained in one batch, and Destroy releases the
 * packetizer.
 */
using System;
using System.Collections.Generic;
using VALMEBEX;
using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.WebRTC
{
	internal class RemoteAudioRenderProvider : AudioRenderProvider
	{
        /// <summary>
        /// Stays null if creation fails in the constructor; Render then sends nothing and Destroy
        /// skips cleanup.
        /// </summary>
        private AudioCodec Packetizer = null;

		public RemoteAudioRenderProvider(Conference conference, Link link, AudioStream stream, StreamFormat format, AudioRegistration registration)
		{
			Conference = conference;
			Link = link;
			Stream = stream;
			Format = format;
			Registration = registration;

			Log.InfoFormat("Creating audio packetizer: {0}", registration.Key);
			// Errors are logged rather than rethrown, so the provider is still constructed, only
			// without a packetizer.
			try
			{
				Packetizer = registration.CreateCodec(CodecUsage.Packetizer, conference, link, link.PeerId, link.PeerState);
			}
			catch (Exception ex)
			{
				Log.Error(String.Format("Could not create audio packetizer: {0}", registration.Key), ex);
			}
		}

		public Conference Conference
		{
			get;
			private set;
		}

		public Link Link
		{
			get;
			private set;
		}

		public AudioStream Stream
		{
			get;
			private set;
		}

		public StreamFormat Format
		{
			get;
			private set;
		}

		public AudioRegistration Registration
		{
			get;
			private set;
		}

        private int _DropPacketProbability = 0;
        public int DropPacketProbability
		{
			get
			{
				return (_DropPacketProbability);
			}
			set
			{
				// Clamped to 0..100, so 150 becomes 100 and -5 becomes 0.
				_DropPacketProbability = MathAssistant.Max(MathAssistant.Min(value, 100), 0);
			}
		}

        private int _DelayPacketProbability = 0;
        public int DelayPacketProbability
		{
			get
			{
				return (_DelayPacketProbability);
			}
			set
			{
				_DelayPacketProbability = MathAssistant.Max(MathAssistant.Min(value, 100), 0);
			}
		}

        private int _DelayPacketMaximum = 0;
        public int DelayPacketMaximum
		{
			get
			{
				return (_DelayPacketMaximum);
			}
			set
			{
				// Negative values become 0, and there is no upper bound.
				_DelayPacketMaximum = MathAssistant.Max(value, 0);
			}
		}

		public bool BypassEncode
		{
			get;
			set;
		}

		/// <summary>
		/// DateTime ticks are 100 ns, so 10000 make one millisecond; a 30 ms delay adds 300000
		/// ticks.
		/// </summary>
		private const int TicksPerMillisecond = 10000;

        /// <summary>
        /// Starts at 512 plus a random offset from LockedRandomizer.
        /// </summary>
        private int SendSequenceNumber = LockedRandomizer.Next(64512) + 512;

        private List<RemoteRenderDelayedPacket> DelayedPackets = new List<RemoteRenderDelayedPacket>();
        private List<RTCPPacket> RtcpPackets = new List<RTCPPacket>();
		/// <summary>
		/// Guards every access to RtcpPackets in this class.
		/// </summary>
		private Object RtcpPacketsLock = new Object();

		private int IncrementSequenceNumber()
		{
			int seqNum = SendSequenceNumber;
			SendSequenceNumber++;
			// (32767 + 1) * 2 is 65536, so the counter stays within 16 bits: after 65535 is handed
			// out, the stored value returns to 0.
			if (SendSequenceNumber == (Int16.MaxValue + 1) * 2) SendSequenceNumber = 0;
			return seqNum;
		}

		public override void Initialize(AudioRenderInitializeArgs renderArgs)
		{
		}

		public override void Render(AudioBuffer frame)
		{
			try
			{
                if(IsMuted == false)
                {
                    // Pre-encoded or bypassed frames pass through as a single chunk; otherwise the
                    // frame supplies encoded chunks for this registration's key, and null skips
                    // the frame.
                    byte[][] encodedFrames = (BypassEncode || frame.Encoded) ? new byte[][] { frame.Data } : frame.GetEncodedData(Registration.Key);

                    if (encodedFrames != null)
                    {
                        // The reset is applied only before the first chunk is packetized and then
                        // cleared, so later chunks of the same frame continue the timeline.
                        bool packetizerResetTimestamp = frame.ResetTimestamp;
                        foreach (byte[] encodedFrame in encodedFrames)
                        {
                            if (Packetizer != null)
                            {
                                if (packetizerResetTimestamp)
                                {
                                    Packetizer.ResetTimestamp = true;
                                }

                                RTPPacket[] packets = Packetizer.Packetize(encodedFrame);

                                // We only need to reset the timestamp in the codec once.
                                if (packetizerResetTimestamp)
                                {
                                    Packetizer.ResetTimestamp = false;
                                    packetizerResetTimestamp = false;
                                }

                                if (packets != null)
                                {
                                    foreach (RTPPacket packet in packets)
                                    {
                                        // -1 means the frame carries no presentation timestamp, so
                                        // the packetizer's own timestamp is kept.
                                        if (frame.PresentationTimestamp != -1L)
                                        {
                                            packet.Timestamp = frame.PresentationTimestamp;
                                        }
                                        // Only packets the packetizer left with a negative
                                        // sequence number take one from this provider's counter.
                                        if (packet.SequenceNumber < 0)
                                        {
                                            packet.SequenceNumber = IncrementSequenceNumber();
                                        }
                                        SendPacket(packet, Format);
                                    }
                                }
                            }
                        }
                    }
                }
			}
			catch (Exception ex)
			{
				Log.Error("Could not render remote audio frame.", ex);
			}
		}

		private void SendPacket(RTPPacket packet, StreamFormat format)
		{
			// Drop and delay checks are skipped at 0 percent. A dropped packet also skips the
			// flush below, so held packets leave only when a later packet is not dropped.
			if(DropPacketProbability == 0 || !ShouldDropPacket(DropPacketProbability))
			{
				long now = DateTime.UtcNow.Ticks;

				if(DelayPacketProbability == 0 || !ShouldDelayPacket(DelayPacketProbability))
				{
					Link.SendRTP(Stream, format, packet);
				}
				else
				{
					// The held packet stores its send time: now plus the GetPacketDelay result in
					// milliseconds, converted to ticks.
					DelayedPackets.Add(new RemoteRenderDelayedPacket(packet, format, now + (GetPacketDelay(DelayPacketMaximum) * TicksPerMillisecond)));
				}

				// Each call sends whichever held packets are ready; i-- keeps the index on the
				// element that shifts into the removed slot.
				for(int i = 0; i < DelayedPackets.Count; i++)
				{
					RemoteRenderDelayedPacket delayedPacket = DelayedPackets[i];
					if(delayedPacket.IsReady(now))
					{
						DelayedPackets.RemoveAt(i);
						i--;

						Link.SendRTP(Stream, delayedPacket.Format, delayedPacket.Packet);
					}
				}
			}
		}

		public override void Destroy()
		{
			if (Packetizer != null)
			{
				Log.InfoFormat("Destroying audio packetizer: {0}", Packetizer.Key);
				try
				{
					// Failures are logged, so Destroy itself does not throw.
					Packetizer.DestroyInternal();
				}
				catch (Exception ex)
				{
					Log.Error(String.Format("Could not destroy audio packetizer: {0}", Packetizer.Key), ex);
				}
			}
		}

		public RTCPPacket[] DequeueRtcpPackets()
		{
			lock (RtcpPacketsLock)
			{
				// Takes a snapshot and empties the queue under the same lock, so each queued
				// packet is handed out once.
				RTCPPacket[] packets = RtcpPackets.ToArray();
				RtcpPackets.Clear();
				return (packets);
			}
		}

		public void EnqueueRtcpPackets(RTCPPacket[] packets)
		{
			lock (RtcpPacketsLock)
			{
				RtcpPackets.AddRange(packets);
			}
		}
	}
}
