using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A media or data stream that a conference or link offers: its type and protocol, formats,
    /// encryption and SCTP settings. Subclasses (005's audio, video and data-channel streams) hook
    /// the per-stream events of <see cref="BaseStream"/>. (The top-level Stream.cs holds the other
    /// version's class of the same name and stays out of the build.)
    /// </summary>
    public class Stream : BaseStream
    {
        /// <summary>
        /// Creates a stream.
        /// </summary>
        /// <param name="type">The media type.</param>
        /// <param name="protocol">The transport protocol.</param>
        /// <param name="formats">The RTP formats; those without a payload type get a dynamic one (96 and up) when offered.</param>
        /// <param name="encryptionMode">The encryption mode.</param>
        public Stream(StreamType type, StreamProtocol protocol, StreamFormat[] formats, EncryptionMode encryptionMode)
            : base(type, protocol)
        {
            Formats = formats ?? new StreamFormat[0];
            EncryptionMode = encryptionMode;
            EncryptionRole = EncryptionRole.Default;
            SctpProtocol = "icelink";
            SctpChannelCount = 65535;
            SctpPort = 5000;
            SctpMaxMessageSize = 65536;
            MaxQueuedPackets = -1;
        }

        /// <summary>
        /// The RTP formats (codecs).
        /// </summary>
        public StreamFormat[] Formats { get; set; }

        /// <summary>
        /// The encryption mode.
        /// </summary>
        public EncryptionMode EncryptionMode { get; set; }

        /// <summary>
        /// The DTLS role; on a negotiated stream, the role this side took.
        /// </summary>
        public EncryptionRole EncryptionRole { get; set; }

        /// <summary>
        /// The SCTP protocol name of the sctpmap attribute (data streams).
        /// </summary>
        public string SctpProtocol { get; set; }

        /// <summary>
        /// The number of SCTP streams (channels) this side accepts.
        /// </summary>
        public int SctpChannelCount { get; set; }

        /// <summary>
        /// The SCTP port.
        /// </summary>
        public int SctpPort { get; set; }

        /// <summary>
        /// The largest SCTP message this side accepts.
        /// </summary>
        public long SctpMaxMessageSize { get; set; }

        /// <summary>
        /// The most packets the socket queues before dropping; -1 for no limit.
        /// </summary>
        public int MaxQueuedPackets { get; set; }

        /// <summary>
        /// If true, no keep-alive thread runs for this stream.
        /// </summary>
        public bool DisableKeepAliveThread { get; set; }

        /// <summary>
        /// Builds the ICE media stream offered for a stream. Formats without a payload type are
        /// numbered from <paramref name="payloadType"/>; the next free number comes back in
        /// <paramref name="nextPayloadType"/>.
        /// </summary>
        internal static ICEMediaStream ToICEMediaStream(Stream stream, int payloadType, out int nextPayloadType, TransportAddress[] serverAddresses, int index)
        {
            var mediaFormats = new List<ICEMediaFormat>();
            foreach (var format in stream.Formats)
            {
                var formatPayloadType = format.PayloadType;
                if (formatPayloadType < 0)
                {
                    formatPayloadType = payloadType++;
                }
                mediaFormats.Add(new ICEMediaFormat(formatPayloadType, format.EncodingName, format.ClockRate, format.EncodingParameters));
            }
            nextPayloadType = payloadType;

            return new ICEMediaStream(
                serverAddresses ?? new TransportAddress[0],
                mediaFormats.ToArray(),
                SDPMediaType.GetMediaType(stream.Type),
                stream.Protocol,
                RtpMode.Default,
                stream.Direction,
                new EncryptionMode[] { stream.EncryptionMode },
                stream.EncryptionRole,
                stream.OfferDtls,
                stream.MultiplexRtpRtcp,
                stream.SctpProtocol,
                stream.SctpChannelCount,
                stream.SctpPort,
                stream.SctpMaxMessageSize,
                0,
                index,
                -1);
        }

        /// <summary>
        /// Describes an ICE media stream (as negotiated) as a stream.
        /// </summary>
        internal static Stream FromICEMediaStream(ICEMediaStream mediaStream)
        {
            var formats = new List<StreamFormat>();
            foreach (var mediaFormat in mediaStream.MediaFormats)
            {
                formats.Add(new StreamFormat
                {
                    PayloadType = mediaFormat.RtpPayloadType,
                    EncodingName = mediaFormat.EncodingName,
                    ClockRate = (int)mediaFormat.ClockRate,
                    EncodingParameters = mediaFormat.EncodingParameters
                });
            }
            var encryptionModes = mediaStream.EncryptionModes;
            return new Stream(SDPMediaType.GetStreamType(mediaStream.SdpMediaType), mediaStream.Protocol, formats.ToArray(), encryptionModes.Length > 0 ? encryptionModes[0] : EncryptionMode.Null)
            {
                EncryptionRole = mediaStream.EncryptionRole,
                OfferDtls = mediaStream.OfferDtls,
                Direction = mediaStream.Direction,
                MultiplexRtpRtcp = mediaStream.MultiplexRtpRtcp,
                SctpProtocol = mediaStream.SctpProtocol,
                SctpChannelCount = mediaStream.SctpChannelCount,
                SctpPort = mediaStream.SctpPort,
                SctpMaxMessageSize = mediaStream.SctpMaxMessageSize,
                MaxQueuedPackets = mediaStream.MaxQueuedPackets,
                DisableKeepAliveThread = mediaStream.DisableKeepAliveThread
            };
        }

        internal void DoRaiseReceiveRTP(Link link, RTPPacket packet, int streamIndex, int mediaIndex, Stream negotiatedStream, StreamFormat streamFormat)
        {
            RaiseReceiveRTP(new StreamLinkReceiveRTPArgs
            {
                Link = link,
                Conference = link.Conference,
                Packet = packet,
                Stream = this,
                StreamIndex = streamIndex,
                MediaIndex = mediaIndex,
                NegotiatedStream = negotiatedStream,
                StreamFormat = streamFormat,
                DynamicProperties = DynamicProperties
            });
        }

        internal void DoRaiseReceiveRTCP(Link link, RTCPPacket[] packets, int streamIndex, int mediaIndex, Stream negotiatedStream)
        {
            RaiseReceiveRTCP(new StreamLinkReceiveRTCPArgs
            {
                Link = link,
                Conference = link.Conference,
                Packets = packets,
                Stream = this,
                StreamIndex = streamIndex,
                MediaIndex = mediaIndex,
                NegotiatedStream = negotiatedStream,
                DynamicProperties = DynamicProperties
            });
        }

        internal void DoRaiseReceiveSCTP(Link link, SCTPMessage message, int channelIndex, int streamIndex, int mediaIndex, Stream negotiatedStream)
        {
            RaiseReceiveSCTP(new StreamLinkReceiveSCTPArgs
            {
                Link = link,
                Conference = link.Conference,
                Message = message,
                ChannelIndex = channelIndex,
                Stream = this,
                StreamIndex = streamIndex,
                MediaIndex = mediaIndex,
                NegotiatedStream = negotiatedStream,
                DynamicProperties = DynamicProperties
            });
        }
    }
}
