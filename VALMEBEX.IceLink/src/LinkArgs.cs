using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Base of the link event arguments: the link, its conference and the caller's values.
    /// </summary>
    public class BaseLinkArgs : Dynamic
    {
        /// <summary>
        /// The link that raised the event. Settable, as 005's data-channel arguments fill it.
        /// </summary>
        public Link Link { get; set; }

        /// <summary>
        /// The conference of the link; null for a link used without a conference.
        /// </summary>
        public Conference Conference { get; set; }

        /// <summary>
        /// The remote peer ID of the link.
        /// </summary>
        public string PeerId
        {
            get { return Link == null ? null : Link.PeerId; }
        }

        /// <summary>
        /// The remote peer state of the link.
        /// </summary>
        public object PeerState
        {
            get { return Link == null ? null : Link.PeerState; }
        }
    }

    /// <summary>
    /// Arguments of a local or remote candidate event.
    /// </summary>
    public class LinkCandidateArgs : BaseLinkArgs
    {
        /// <summary>
        /// The candidate.
        /// </summary>
        public Candidate Candidate { get; internal set; }
    }

    /// <summary>
    /// Arguments of the local-addresses event. A handler may replace <see cref="LocalAddresses"/>
    /// to filter or reorder the addresses the link gathers candidates on.
    /// </summary>
    public class LinkLocalAddressesArgs : BaseLinkArgs
    {
        public LinkLocalAddressesArgs(string[] localAddresses)
        {
            LocalAddresses = localAddresses;
        }

        /// <summary>
        /// The local IP addresses.
        /// </summary>
        public string[] LocalAddresses { get; set; }
    }

    /// <summary>
    /// Shared part of the per-stream RTP, RTCP and SCTP arguments.
    /// </summary>
    public abstract class BaseLinkStreamArgs : BaseLinkArgs
    {
        /// <summary>
        /// The local stream.
        /// </summary>
        public Stream Stream { get; internal set; }

        /// <summary>
        /// The index of the stream among the link's streams of the same type.
        /// </summary>
        public int StreamIndex { get; internal set; }

        /// <summary>
        /// The index of the stream among all of the link's streams (its media description).
        /// </summary>
        public int MediaIndex { get; internal set; }

        /// <summary>
        /// The stream as negotiated with the peer.
        /// </summary>
        public Stream NegotiatedStream { get; internal set; }
    }

    /// <summary>
    /// Arguments of a received RTP packet.
    /// </summary>
    public class LinkReceiveRTPArgs : BaseLinkStreamArgs
    {
        public RTPPacket Packet { get; internal set; }

        /// <summary>
        /// The format whose payload type the packet carries.
        /// </summary>
        public StreamFormat StreamFormat { get; internal set; }
    }

    /// <summary>
    /// Arguments of received RTCP packets.
    /// </summary>
    public class LinkReceiveRTCPArgs : BaseLinkStreamArgs
    {
        public RTCPPacket[] Packets { get; internal set; }
    }

    /// <summary>
    /// Arguments of a received SCTP message.
    /// </summary>
    public class LinkReceiveSCTPArgs : BaseLinkStreamArgs
    {
        public SCTPMessage Message { get; internal set; }

        /// <summary>
        /// The SCTP stream (channel) the message came on.
        /// </summary>
        public int ChannelIndex { get; internal set; }
    }

    /// <summary>
    /// Arguments of a sent RTP packet.
    /// </summary>
    public class LinkSendRTPArgs : BaseLinkStreamArgs
    {
        public RTPPacket Packet { get; internal set; }

        public StreamFormat StreamFormat { get; internal set; }
    }

    /// <summary>
    /// Arguments of sent RTCP packets.
    /// </summary>
    public class LinkSendRTCPArgs : BaseLinkStreamArgs
    {
        public RTCPPacket[] Packets { get; internal set; }
    }

    /// <summary>
    /// Arguments for sending an SCTP message on a data stream, with the callbacks that report the
    /// result.
    /// </summary>
    public class SendSCTPArgs : Dynamic
    {
        /// <summary>
        /// Creates the arguments.
        /// </summary>
        /// <param name="stream">The (data) stream to send on.</param>
        /// <param name="channelIndex">The SCTP stream (channel) to send on.</param>
        /// <param name="message">The message.</param>
        public SendSCTPArgs(Stream stream, int channelIndex, SCTPMessage message)
        {
            Stream = stream;
            ChannelIndex = channelIndex;
            Message = message;
        }

        public Stream Stream { get; set; }

        public int ChannelIndex { get; set; }

        public SCTPMessage Message { get; set; }

        public SingleAction<SendSCTPSuccessArgs> OnSuccess { get; set; }

        public SingleAction<SendSCTPFailureArgs> OnFailure { get; set; }

        /// <summary>
        /// Reports a delivered message to <see cref="OnSuccess"/>, with these arguments' values.
        /// </summary>
        internal void RaiseSuccess(Conference conference, BaseLink link)
        {
            var onSuccess = OnSuccess;
            if (onSuccess != null)
            {
                onSuccess(new SendSCTPSuccessArgs
                {
                    Conference = conference,
                    Link = (Link)link,
                    Stream = Stream,
                    ChannelIndex = ChannelIndex,
                    Message = Message,
                    DynamicProperties = DynamicProperties
                });
            }
        }

        /// <summary>
        /// Reports a failed send to <see cref="OnFailure"/>, with these arguments' values.
        /// </summary>
        internal void RaiseFailure(Conference conference, BaseLink link, Exception exception)
        {
            var onFailure = OnFailure;
            if (onFailure != null)
            {
                onFailure(new SendSCTPFailureArgs
                {
                    Conference = conference,
                    Link = (Link)link,
                    Stream = Stream,
                    ChannelIndex = ChannelIndex,
                    Message = Message,
                    Exception = exception,
                    DynamicProperties = DynamicProperties
                });
            }
        }
    }

    /// <summary>
    /// Arguments for accepting a remote offer or answer.
    /// </summary>
    public class AcceptArgs : Dynamic
    {
        public AcceptArgs(OfferAnswer offerAnswer)
        {
            OfferAnswer = offerAnswer;
        }

        /// <summary>
        /// The remote offer or answer.
        /// </summary>
        public OfferAnswer OfferAnswer { get; set; }

        public SingleAction<AcceptSuccessArgs> OnSuccess { get; set; }

        public SingleAction<AcceptFailureArgs> OnFailure { get; set; }

        public SingleAction<AcceptCompleteArgs> OnComplete { get; set; }
    }

    /// <summary>
    /// Arguments for closing a link.
    /// </summary>
    public class CloseArgs : Dynamic
    {
        public CloseArgs()
        {
        }

        public CloseArgs(string reason)
        {
            Reason = reason;
        }

        /// <summary>
        /// Why the link is closed; "Close invoked." when left empty.
        /// </summary>
        public string Reason { get; set; }

        public SingleAction<CloseCompleteArgs> OnComplete { get; set; }
    }

    /// <summary>
    /// Arguments of a completed close.
    /// </summary>
    public class CloseCompleteArgs : Dynamic
    {
        public Link Link { get; internal set; }

        public string Reason { get; internal set; }

        /// <summary>
        /// The exception the close ended with, or null.
        /// </summary>
        public Exception Exception { get; internal set; }
    }
}
