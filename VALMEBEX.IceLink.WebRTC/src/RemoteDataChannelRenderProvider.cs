/*
 * Sends outgoing data-channel frames to a remote peer. A codec created from the registration
 * encodes and packetizes each frame, packets without a sequence number get one from a local
 * wrapping counter, and each packet goes out through the link. RTCP packets queued through
 * EnqueueRtcpPackets are drained under a lock on the next Render call and given to the codec
 * before encoding. Destroy releases the codec, and if codec creation failed, Render sends nothing
 * and returns 0.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
    internal class RemoteDataChannelRenderProvider : DataChannelRenderProvider
    {
        private DataChannelCodec Codec;

        /// <summary>
        /// Random start value plus 512; IncrementSequenceNumber keeps later values inside the
        /// 16-bit range by wrapping 65536 back to 0.
        /// </summary>
        private int SendSequenceNumber = LockedRandomizer.Next(64512) + 512;

        /// <summary>
        /// Shared between EnqueueRtcpPackets and the drain in Render, so every access takes
        /// RtcpPacketsLock.
        /// </summary>
        private List<RTCPPacket> RtcpPackets = new List<RTCPPacket>();

        private object RtcpPacketsLock = new object();

        public Conference Conference { get; private set; }

        public Link Link { get; private set; }

        public Stream Stream { get; private set; }

        public StreamFormat Format { get; private set; }

        public DataChannelRegistration Registration {get; private set;}

        public RemoteDataChannelRenderProvider(Conference conference, Link link, Stream stream, StreamFormat format, DataChannelRegistration registration)
        {
            Conference = conference;
            Link = link;
            Stream = stream;
            Format = format;
            Registration = registration;

            Log.InfoFormat("Creating data-channel encoder/packetizer: {0}", registration.Key);
            // A failed codec creation is only logged and leaves Codec null, so Render sends
            // nothing and Destroy skips cleanup.
            try
            {
                Codec = registration.CreateCodec(CodecUsage.Packetizer, conference, link, link.PeerId, link.PeerState);
            }
            catch (Exception ex)
            {
                Log.Error(String.Format("Could not create data-channel encoder/packetizer: {0}", registration.Key), ex);
            }
        }

        /// <summary>
        /// Returns the current value and then advances the counter, so at 65535 it returns 65535
        /// and the next call returns 0.
        /// </summary>
        private int IncrementSequenceNumber()
        {
            int value = SendSequenceNumber;
            SendSequenceNumber++;
            if (SendSequenceNumber == 65536)
            {
                SendSequenceNumber = 0;
            }
            return value;
        }

        public override void Initialize(DataChannelRenderInitializeArgs renderArgs)
        {
        }

        public override int Render(DataChannelBuffer frame)
        {
            try
            {
                // process any RTCP packets that we have received.
                RTCPPacket[] rtcpPackets = DequeueRtcpPackets();
                if (rtcpPackets != null && Codec != null)
                {
                    Codec.ProcessRTCP(rtcpPackets);
                }
                // Sums, for each packet, the bytes SendRTP reports minus the codec's
                // GetExtraByteCount, so the total excludes those extra bytes.
                int renderedByteCount = 0;
                if (Codec != null)
                {
                    // encode the DataChannelBuffer.
                    byte[] frameBytes = Codec.EncodeInternal(frame);
                    if (frameBytes != null)
                    {
                        // break encoded frame into RTP packets.
                        RTPPacket[] packets = Codec.Packetize(frameBytes, frame);
                        if (packets != null)
                        {
                            foreach (RTPPacket packet in packets)
                            {
                                // fix sequence number.
                                if (packet.SequenceNumber < 0)
                                {
                                    packet.SequenceNumber = IncrementSequenceNumber();
                                }

                                // render RTP pacet.
                                renderedByteCount += Link.SendRTP(Stream, Format, packet) - Codec.GetExtraByteCount();
                            }
                        }
                    }
                }
                // This is 0 when there is no codec, encoding yields null or packetizing yields
                // null, while -1 below means an exception was thrown.
                return renderedByteCount;
            }
            catch (Exception ex)
            {
                Log.Error("Could not render remote data channel frame.", ex);
            }

            // indicate an error.
            return -1;
        }

        public override void Destroy()
        {
            if (Codec != null)
            {
                Log.InfoFormat("Destroying data-channel encoder/packetizer: {0}", Codec.Key);
                try
                {
                    Codec.DestroyInternal();
                }
                catch (Exception ex)
                {
                    Log.Error(String.Format("Could not destroy data-channel encoder/packetizer: {0}", Codec.Key), ex);
                }
            }
        }

        /// <summary>
        /// Copies and clears the queue inside one lock so that no enqueued packet is lost or
        /// delivered twice. When nothing is queued, the result is an empty array rather than null.
        /// </summary>
        public RTCPPacket[] DequeueRtcpPackets()
        {
            lock (RtcpPacketsLock)
            {
                // grab packets out of queue.
                RTCPPacket[] packets = RtcpPackets.ToArray();

                // empty out the queue.
                RtcpPackets.Clear();

                // return the packets.
                return packets;
            }
        }

        public void EnqueueRtcpPackets(RTCPPacket[] packets)
        {
            lock (RtcpPacketsLock)
            {
                // AddRange throws on a null array, and packets build up here until the next Render
                // drains them.
                RtcpPackets.AddRange(packets);
            }
        }
    }
}
