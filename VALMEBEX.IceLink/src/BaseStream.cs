using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a base stream that participates in negotiation.
    /// </summary>
    public abstract class BaseStream : Dynamic
    {
        /// <summary>
        /// Private so every public construction goes through the typed constructor; it fills the
        /// defaults that apply unless a caller changes them later.
        /// </summary>
        private BaseStream()
        {
            Type = StreamType.Audio;
            Protocol = StreamProtocol.Rtp;
            OfferDtls = true;
            Direction = VALMEBEX.IceLink.Direction.SendReceive;
            // RTP and RTCP share one transport unless a caller turns this off.
            MultiplexRtpRtcp = true;
        }

        /// <summary>
        /// Creates a stream with the supplied media type and protocol.
        /// </summary>
        /// <param name="type">The media type.</param>
        /// <param name="protocol">The transport protocol.</param>
        public BaseStream(StreamType type, StreamProtocol protocol)
            : this()
        {
            // Runs after the defaults, so the supplied type and protocol replace the Audio/Rtp
            // defaults.
            Type = type;
            Protocol = protocol;
        }

        /// <summary>
        /// The media type.
        /// </summary>
        public StreamType Type { get; internal set; }

        /// <summary>
        /// The transport protocol.
        /// </summary>
        public StreamProtocol Protocol { get; internal set; }

        /// <summary>
        /// If <c>true</c>, a DTLS SDP offer will be hinted.
        /// </summary>
        public bool OfferDtls { get; set; }

        /// <summary>
        /// The direction of the stream.
        /// </summary>
        public Direction Direction { get; set; }
        
        /// <summary>
        /// If <c>true</c>, RTP and RTCP should be multiplexed.
        /// </summary>
        public bool MultiplexRtpRtcp { get; set; }

        /// <summary>
        /// The callback that is fired when an unhandled exception occurs.
        /// </summary>
        public event SingleAction<UnhandledExceptionArgs> OnUnhandledException;

        /// <summary>
        /// The callback that is fired when initiating a link between two streams.
        /// </summary>
        public event SingleAction<StreamLinkInitArgs> OnLinkInit;

        /// <summary>
        /// The callback that is fired when a link between two streams is up.
        /// </summary>
        public event SingleAction<StreamLinkUpArgs> OnLinkUp;

        /// <summary>
        /// The callback that is fired when a link between two streams is down.
        /// </summary>
        public event SingleAction<StreamLinkDownArgs> OnLinkDown;

        /// <summary>
        /// The callback that is fired when an RTP packet is received.
        /// </summary>
        public event SingleAction<StreamLinkReceiveRTPArgs> OnLinkReceiveRTP;

        /// <summary>
        /// The callback that is fired when an RTCP packet is received.
        /// </summary>
        public event SingleAction<StreamLinkReceiveRTCPArgs> OnLinkReceiveRTCP;

        /// <summary>
        /// The callback that is fired when an SCTP message is received.
        /// </summary>
        public event SingleAction<StreamLinkReceiveSCTPArgs> OnLinkReceiveSCTP;

        /// <summary>
        /// mediaIndex is unused here; only the stream index reaches the handler.
        /// </summary>
        internal void RaiseInit(LinkInitArgs e, int streamIndex, int mediaIndex)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // null check and the call cannot cause a null dereference.
            var _OnLinkInit = OnLinkInit;
            if (_OnLinkInit != null)
            {
                try
                {
                    // The cast assumes every concrete subclass is a Stream; any other subclass
                    // would throw here, and that exception would go to the unhandled-exception
                    // path.
                    _OnLinkInit(new StreamLinkInitArgs
                    {
                        Stream = (Stream)this,
                        StreamIndex = streamIndex,
                        Conference = e.Conference,
                        Link = e.Link,
                        DynamicProperties = DynamicProperties,
                        Initiator = e.Initiator
                    });
                }
                catch (Exception ex)
                {
                    // A handler exception never reaches the link code; it goes to
                    // OnUnhandledException first and is thrown asynchronously only if no handler
                    // marks it handled.
                    bool handled = RaiseUnhandledException(ex);
                    if (!handled)
                    {
                        AsyncException.AsyncThrow(ex, "Stream -> OnLinkInit");
                    }
                }
            }
        }

        /// <summary>
        /// mediaIndex selects this stream's entry among the negotiated streams.
        /// </summary>
        internal void RaiseUp(LinkUpArgs e, int streamIndex, int mediaIndex)
        {
            var _OnLinkUp = OnLinkUp;
            if (_OnLinkUp != null)
            {
                try
                {
                    Stream[] negotiatedStreams = e.Link == null ? null : e.Link._NegotiatedStreamsByMediaIndex;
                    // NegotiatedStream is null when the list is missing, mediaIndex is past its
                    // end or the stream at mediaIndex is disabled.
                    _OnLinkUp(new StreamLinkUpArgs
                    {
                        Stream = (Stream)this,
                        StreamIndex = streamIndex,
                        Conference = e.Conference,
                        Link = e.Link,
                        DynamicProperties = DynamicProperties,
                        NegotiatedStreams = e.NegotiatedStreams,
                        NegotiatedStream = negotiatedStreams != null && mediaIndex < negotiatedStreams.Length ? negotiatedStreams[mediaIndex] : null
                    });
                }
                catch (Exception ex)
                {
                    bool handled = RaiseUnhandledException(ex);
                    if (!handled)
                    {
                        AsyncException.AsyncThrow(ex, "Stream -> OnLinkUp");
                    }
                }
            }
        }

        /// <summary>
        /// Copies the reasons the link went down (timeout, role switch, dead stream, relay failure,
        /// new offer) and its exception so the handler can tell them apart.
        /// </summary>
        internal void RaiseDown(LinkDownArgs e, int streamIndex, int mediaIndex)
        {
            var _OnLinkDown = OnLinkDown;
            if (_OnLinkDown != null)
            {
                try
                {
                    _OnLinkDown(new StreamLinkDownArgs
                    {
                        Stream = (Stream)this,
                        StreamIndex = streamIndex,
                        Conference = e.Conference,
                        Link = e.Link,
                        TimedOut = e.TimedOut,
                        IsSwitchingRoles = e.IsSwitchingRoles,
                        DeadStreamDetected = e.DeadStreamDetected,
                        RelayFailureDetected = e.RelayFailureDetected,
                        NewOfferReceived = e.NewOfferReceived,
                        DynamicProperties = DynamicProperties,
                        Exception = e.Exception
                    });
                }
                catch (Exception ex)
                {
                    bool handled = RaiseUnhandledException(ex);
                    if (!handled)
                    {
                        AsyncException.AsyncThrow(ex, "Stream -> OnLinkDown");
                    }
                }
            }
        }

        /// <summary>
        /// The receive paths pass the caller's args through unchanged, with the same exception
        /// routing as the link events.
        /// </summary>
        internal void RaiseReceiveRTP(StreamLinkReceiveRTPArgs args)
        {
            var _OnLinkReceiveRTP = OnLinkReceiveRTP;
            if (_OnLinkReceiveRTP != null)
            {
                try
                {
                    _OnLinkReceiveRTP(args);
                }
                catch (Exception ex)
                {
                    bool handled = RaiseUnhandledException(ex);
                    if (!handled)
                    {
                        AsyncException.AsyncThrow(ex, "Stream -> OnLinkReceiveRTP");
                    }
                }
            }
        }

        internal void RaiseReceiveRTCP(StreamLinkReceiveRTCPArgs args)
        {
            var _OnLinkReceiveRTCP = OnLinkReceiveRTCP;
            if (_OnLinkReceiveRTCP != null)
            {
                try
                {
                    _OnLinkReceiveRTCP(args);
                }
                catch (Exception ex)
                {
                    bool handled = RaiseUnhandledException(ex);
                    if (!handled)
                    {
                        AsyncException.AsyncThrow(ex, "Stream -> OnLinkReceiveRTCP");
                    }
                }
            }
        }

        internal void RaiseReceiveSCTP(StreamLinkReceiveSCTPArgs args)
        {
            var _OnLinkReceiveSCTP = OnLinkReceiveSCTP;
            if (_OnLinkReceiveSCTP != null)
            {
                try
                {
                    _OnLinkReceiveSCTP(args);
                }
                catch (Exception ex)
                {
                    bool handled = RaiseUnhandledException(ex);
                    if (!handled)
                    {
                        AsyncException.AsyncThrow(ex, "Stream -> OnLinkReceiveSCTP");
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when a handler set Handled. With no handler it returns false, so the
        /// caller throws asynchronously.
        /// </summary>
        internal bool RaiseUnhandledException(Exception exception)
        {
            var _OnUnhandledException = OnUnhandledException;
            if (_OnUnhandledException != null)
            {
                var args = new UnhandledExceptionArgs { Exception = exception };

                try
                {
                    _OnUnhandledException(args);
                }
                catch (Exception ex)
                {
                    // An exception from this handler is thrown asynchronously on its own. The
                    // Handled value set before the failure is still returned.
                    AsyncException.AsyncThrow(ex, "Stream -> OnUnhandledException");
                }

                return args.Handled;
            }

            return false;
        }
    }
}
