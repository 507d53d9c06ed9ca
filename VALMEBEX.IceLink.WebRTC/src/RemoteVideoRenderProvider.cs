/*
 * Turns locally rendered video frames into RTP packets for one remote peer, optionally protecting
 * them with forward error correction. The constructor creates the packetizer and, unless FEC is
 * disabled, finds the RED and ULPFEC formats among those offered and sets up an FEC producer. FEC
 * starts inactive; EnqueueRtcpPackets passes incoming RTCP reports to PossiblyEnableFEC, which
 * switches it on once reported loss reaches the threshold. Render then either sends each packet
 * plainly or wraps it as RED, feeds it to the producer and sends any FEC packets that result.
 * SendPacket applies the same random drop and delay as the audio provider.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VALMEBEX;
using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.WebRTC
{
	internal class RemoteVideoRenderProvider : VideoRenderProvider
	{
		private const int TicksPerMillisecond = 10000;

        /// <summary>
        /// Stays null if creation fails, in which case Render sends nothing and Destroy skips
        /// cleanup.
        /// </summary>
        private VideoCodec Packetizer = null;

        public RemoteVideoRenderProvider(Conference conference, Link link, VideoStream stream, StreamFormat format,
                                         StreamFormat[] formats, VideoRegistration registration, bool disableFEC, bool burstyFEC)
        {
            Conference = conference;
            Link = link;
            Stream = stream;
            Format = format;
            Formats = formats;
            Registration = registration;
            DisableFEC = disableFEC;
            BurstyFEC = burstyFEC;

            Log.InfoFormat("Creating video packetizer: {0}", registration.Key);
            try
            {
                Packetizer = registration.CreateCodec(CodecUsage.Packetizer, conference, link, link.PeerId, link.PeerState);
            }
            catch (Exception ex)
            {
                Log.Error(String.Format("Could not create video packetizer: {0}", registration.Key), ex);
            }

            // FEC needs both a RED and a ULPFEC format among the offered formats, matched
            // case-insensitively; if either is missing, DisableFEC is set and FEC never activates.
            if (!DisableFEC)
            {
                foreach (StreamFormat sf in formats)
                {
                    if (sf.EncodingName.ToLower() == VideoStream.RedEncodingName.ToLower())
                    {
                        RedFormat = sf;
                        RedPayloadType = sf.PayloadType;
                    }
                    if (sf.EncodingName.ToLower() == VideoStream.UlpFecEncodingName.ToLower())
                    {
                        FecPayloadType = sf.PayloadType;
                    }
                }
                if (RedFormat == null || RedPayloadType == -1 || FecPayloadType == -1)
                {
                    VALMEBEX.Log.InfoFormat("FEC for video stream not supported by remote peer '{0}'.", this.Link.PeerId);
                    DisableFEC = true;
                }
                else
                {
                    // Key and delta frames get separate parameter objects with public setters;
                    // both start with MaxFecFrames 1 and a mask type chosen by burstyFEC.
                    FecProducer = new FecProducer(new FecContext());
                    DeltaFecParameters = new FecProtectionParameters()
                    {
                        MaxFecFrames = 1,
                        FecMaskType = BurstyFEC ? FecMaskType.Bursty : FecMaskType.Random
                    };
                    KeyFecParameters = new FecProtectionParameters()
                    {
                        MaxFecFrames = 1,
                        FecMaskType = BurstyFEC ? FecMaskType.Bursty : FecMaskType.Random
                    };
                }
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

        public VideoStream Stream
        {
            get;
            private set;
        }

        public StreamFormat Format
        {
            get;
            private set;
        }

        public StreamFormat[] Formats
        {
            get;
            private set;
        }

        public VideoRegistration Registration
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
				_DelayPacketMaximum = MathAssistant.Max(value, 0);
			}
		}

		public bool BypassEncode
		{
			get;
			set;
		}

        /// <summary>
        /// Starts at 512 plus a random offset, and media and FEC packets share this counter.
        /// </summary>
        private int SendSequenceNumber = LockedRandomizer.Next(64512) + 512;

        private List<RemoteRenderDelayedPacket> DelayedPackets = new List<RemoteRenderDelayedPacket>();
        private List<RTCPPacket> RtcpPackets = new List<RTCPPacket>();
        private Object RtcpPacketsLock = new Object();

        /// <summary>
        /// Default loss threshold of 5, clamped to 0..100 like the probabilities.
        /// </summary>
        private int _PercentLossToTriggerFEC = 5;
        public int PercentLossToTriggerFEC
        {
            get
            {
                return (_PercentLossToTriggerFEC);
            }
            set
            {
                _PercentLossToTriggerFEC = MathAssistant.Max(MathAssistant.Min(value, 100), 0);
            }
        }
        public bool DisableFEC { get; private set; }
        public bool BurstyFEC { get; private set; }

        /// <summary>
        /// Starts false; PossiblyEnableFEC sets it, and nothing in this class clears it.
        /// </summary>
        public bool FecActive { get; private set; }
        public FecProtectionParameters DeltaFecParameters { get; set; }
        public FecProtectionParameters KeyFecParameters { get; set; }

        int RedPayloadType = -1;
        int FecPayloadType = -1;

        /// <summary>
        /// Reports counted so far; the first two are ignored before any loss is checked.
        /// </summary>
        private int MinimumReportsBeforeFEC = 2;
        private long ReportsReceived = 0;

        /// <summary>
        /// Passed to SetFecParameters for each frame and reset to 0 afterwards.
        /// </summary>
        int NumberFirstPartition = 0;
        StreamFormat RedFormat;
        FecProducer FecProducer;

        private int IncrementSequenceNumber()
        {
            int seqNum = SendSequenceNumber;
            SendSequenceNumber++;
            // Wraps to 0 after 65535, since (32767 + 1) * 2 is 65536.
            if (SendSequenceNumber == (Int16.MaxValue + 1) * 2) SendSequenceNumber = 0;
            return seqNum;
        }

		public override void Initialize(VideoRenderInitializeArgs renderArgs)
		{
		}

		public override void Render(VideoBuffer frame)
		{
			try
			{
                if (IsMuted == false)
                {
                    // Pre-encoded or bypassed frames use the plane bytes directly; otherwise the
                    // encoded data for this registration's key is fetched, and null skips the
                    // frame.
                    byte[] encodedFrame = (BypassEncode || frame.Encoded) ? frame.Plane.Data : frame.GetEncodedData(Registration.Key);

                    if (encodedFrame != null && Packetizer != null)
                    {
                        RTPPacket[] packets = Packetizer.Packetize(encodedFrame);
                        if (packets != null)
                        {
                            foreach (RTPPacket packet in packets)
                            {
                                if (frame.PresentationTimestamp != -1L)
                                {
                                    packet.Timestamp = frame.PresentationTimestamp;
                                }
                            }

                            // Read once, so every packet of this frame takes the same path.
                            bool fecActive = FecActive;
                            if (fecActive)
                            {
                                // Change FEC parameters depending on codec and frame type
                                if (Registration.EncodingName.ToLower() == VideoStream.Vp8EncodingName.ToLower())
                                {
                                    // VP8 key frames get KeyFecParameters, while VP8 delta frames
                                    // and all other codecs use DeltaFecParameters.
                                    if (Vp8Padep.IsKeyFrame(encodedFrame))
                                    {
                                        FecProducer.SetFecParameters(KeyFecParameters, NumberFirstPartition);
                                    }
                                    else
                                    {
                                        FecProducer.SetFecParameters(DeltaFecParameters, NumberFirstPartition);
                                    }
                                }
                                else
                                {
                                    FecProducer.SetFecParameters(DeltaFecParameters, NumberFirstPartition);
                                }
                            }
                            NumberFirstPartition = 0;

                            foreach (RTPPacket packet in packets)
                            {
                                // Every packet gets a fresh number, overriding any the packetizer
                                // set; FEC packets below draw from the same counter, so media and
                                // FEC numbers interleave.
                                packet.SequenceNumber = IncrementSequenceNumber();

                                if (fecActive)
                                {
                                    // Stamped before serialization, so the bytes handed to the FEC
                                    // producer carry the media payload type, while the packet
                                    // actually sent is the RED packet built from them.
                                    packet.PayloadType = (byte)Format.PayloadType;
                                    byte[] data = packet.GetBytes();
                                    // The payload starts right after the fixed RTP header, and the
                                    // length excludes that header.
                                    int length = data.Length - RTPPacket.HeaderLength;
                                    int offset = RTPPacket.HeaderLength;

                                    bool addPacketFirst = true;
                                    FecRedPacket redPacket = FecProducer.BuildRedPacket(data, length, offset, RedPayloadType);
                                    RTPPacket fecRtpPacket = RTPPacket.ParseBytes(redPacket.Data, redPacket.Length);
                                    // With FEC active, the media goes out wrapped as RED under
                                    // RedFormat rather than as the plain packet.
                                    SendPacket(fecRtpPacket, RedFormat);
                                    redPacket = null;

                                    // If the producer rejects the packet, the method returns, so
                                    // the rest of this frame's packets are never sent.
                                    if (addPacketFirst && FecProducer.AddRtpPacketAndGenerateFec(data, length, offset) == false)
                                    {
                                        return; // Error introduced with FEC.
                                    }

                                    // Drains every FEC packet the producer has ready; each is
                                    // wrapped as RED, takes a new sequence number and is sent
                                    // under RedFormat.
                                    while (FecProducer.FecAvailable)
                                    {
                                        redPacket = FecProducer.GetFecPacket(RedPayloadType, FecPayloadType, IncrementSequenceNumber(), offset);
                                        fecRtpPacket = RTPPacket.ParseBytes(redPacket.Data, redPacket.Length);
                                        SendPacket(fecRtpPacket, RedFormat);
                                    }
                                }
                                else
                                {
                                    SendPacket(packet, Format);
                                }
                            }
                        }
                    }
                }
			}
			catch (Exception ex)
			{
				Log.Error("Could not render remote video frame.", ex);
			}
		}

		private void SendPacket(RTPPacket packet, StreamFormat format)
		{
			// RED and FEC packets also pass through here, so they can be dropped or delayed just
			// like media.
			if (DropPacketProbability == 0 || !ShouldDropPacket(DropPacketProbability))
			{
				long now = DateTime.UtcNow.Ticks;

				if (DelayPacketProbability == 0 || !ShouldDelayPacket(DelayPacketProbability))
				{
					Link.SendRTP(Stream, format, packet);
				}
				else
				{
					DelayedPackets.Add(new RemoteRenderDelayedPacket(packet, format, now + (GetPacketDelay(DelayPacketMaximum) * TicksPerMillisecond)));
				}

				// Ready held packets are sent in list order; i-- keeps the index on the element
				// shifted into the removed slot.
				for (int i = 0; i < DelayedPackets.Count; i++)
				{
					RemoteRenderDelayedPacket delayedPacket = DelayedPackets[i];
					if (delayedPacket.IsReady(now))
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
				Log.InfoFormat("Destroying video packetizer: {0}", Packetizer.Key);
				try
				{
					// Failures are logged, so Destroy itself does not throw.
					Packetizer.DestroyInternal();
				}
				catch (Exception ex)
				{
					Log.Error(String.Format("Could not destroy video packetizer: {0}", Packetizer.Key), ex);
				}
			}
		}

		public RTCPPacket[] DequeueRtcpPackets()
		{
			lock (RtcpPacketsLock)
			{
				// Snapshot and clear under one lock, so each packet is returned once.
				RTCPPacket[] packets = RtcpPackets.ToArray();
				RtcpPackets.Clear();
				return (packets);
			}
		}

		public void EnqueueRtcpPackets(RTCPPacket[] packets)
		{
            // Reports are checked before queuing and outside the lock, so FEC can switch on in
            // time for the next rendered frame.
            PossiblyEnableFEC(packets);
			lock (RtcpPacketsLock)
			{
				RtcpPackets.AddRange(packets);
			}
		}

		public override object GetControl()
		{
			return null;
		}

        private void PossiblyEnableFEC(RTCPPacket[] packets)
        {
            if (!DisableFEC)
            {
                foreach (RTCPPacket rtcpPacket in packets)
                {
                    if (rtcpPacket is RTCPReportPacket)
                    {
                        ReportsReceived++;
                        // The counter increments before the check, so reports 1 and 2 are skipped
                        // and the third is the first one examined.
                        if (ReportsReceived <= MinimumReportsBeforeFEC) continue;

                        RTCPReportPacket reporter = (RTCPReportPacket)rtcpPacket;
                        foreach (RTCPReportBlock block in reporter.ReportBlocks)
                        {
                            // Loss is scaled by 100 before the comparison; a single block at or
                            // above the threshold is enough to activate FEC.
                            if (FecActive == false && (block.PercentLost * 100) >= PercentLossToTriggerFEC)
                            {
                                VALMEBEX.Log.InfoFormat("Activating FEC for video stream to remote peer '{0}'.", Link.PeerId);
                                FecActive = true;
                            }
                        }
                    }
                }
            }
        }
    }
}
