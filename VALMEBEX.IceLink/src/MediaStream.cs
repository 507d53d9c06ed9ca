using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net;
using System.Net.Sockets;
using VALMEBEX.IceLink.Rtp;
using VALMEBEX.IceLink.Sdp.Rtp;
using VALMEBEX.IceLink.Sdp.Rtcp;
using VALMEBEX.IceLink.Sdp;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Base class for media streams.
    /// </summary>
    public abstract class MediaStream<TIOutput, TIOutputCollection, TIInput, TIInputCollection, TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> : MediaStreamBase, IMediaOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>, IOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>, IElement, IMediaElement, IMediaInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>, IInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
        where TIOutput : IMediaOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
        where TIOutputCollection : IMediaOutputCollection<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat, TIOutputCollection>
        where TIInput : IMediaInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
        where TIInputCollection : IMediaInputCollection<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat, TIInputCollection>
        where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
        where TBuffer : MediaBuffer<TFormat, TBuffer>
        where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
        where TFormat : MediaFormat<TFormat>
        where TFormatCollection : MediaFormatCollection<TFormat, TFormatCollection>
    {
        /// <summary>
        /// Static fields in a generic class exist once per closed generic type, so each concrete
        /// stream type gets its own logger, all created under the same name.
        /// </summary>
        private static ILog _log = Log.GetLogger("VALMEBEX.IceLink.MediaStream");

        /// <summary>
        /// Backing field for BandwidthAdaptationPolicy; the setter calls the change hook before
        /// writing here.
        /// </summary>
        private BandwidthAdaptationPolicy _BandwidthAdaptationPolicy;
        /// <summary>
        /// Assigned only through the RtpTransport property, which also wires direction and
        /// control-frame events; it is null before a transport is attached and after Reset.
        /// </summary>
        private Rtp.Transport<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> _RtpTransport = null;
        /// <summary>
        /// Formats this side offers, emptied and rebuilt by RegisterPayloadTypes each time a
        /// description is created; AddLocalFormat stores only formats whose registered payload type
        /// is zero or more.
        /// </summary>
        private TFormatCollection _LocalFormatRegistry;
        /// <summary>
        /// Formats read from the remote description's rtpmap lines and from static payload types;
        /// while it is empty, RegisterPayloadTypes hands out new payload types, and once it has
        /// entries the remote numbering is reused instead.
        /// </summary>
        private TFormatCollection _RemoteFormatRegistry;
        /// <summary>
        /// Ordered list of registered formats; lookups by payload type scan it from the front, and
        /// its order sets the payload-type list written to the m= line.
        /// </summary>
        private List<TFormat> _PayloadTypeRegistry = new List<TFormat>();
        /// <summary>
        /// Starts as Negotiated, but any assignment through the RedFecPolicy setter stores
        /// Disabled.
        /// </summary>
        private RedFecPolicy _RedFecPolicy = VALMEBEX.IceLink.RedFecPolicy.Negotiated;
        private RedFecConfig _RedFecConfig = null;
        private NackPolicy _NackPolicy = VALMEBEX.IceLink.NackPolicy.Negotiated;
        /// <summary>
        /// Read by the policy setters and by the lazy NackConfig and RedFecConfig getters to tell
        /// whether the first offer/answer has begun.
        /// </summary>
        private bool _StartedOriginalNegotiation;
        /// <summary>
        /// Created on first read by the NackConfig getter, with defaults chosen from the stream
        /// type and the NACK policy at that moment.
        /// </summary>
        private NackConfig _NackConfig = null;
        private RembPolicy _RembPolicy = RembPolicy.Disabled;
        /// <summary>
        /// Next candidate dynamic payload type; every value handed out advances it, so later
        /// registrations continue from where the earlier ones stopped (96, 97, 98 and so on).
        /// </summary>
        private int _RtpPayloadTypeDynamicOffset = 96;
        /// <summary>
        /// Highest dynamic payload type that may be assigned; a format whose assigned value goes
        /// beyond it gets -1 and is left out of the registries.
        /// </summary>
        private int _RtpPayloadTypeMaxOffset = 127;
        /// <summary>
        /// Payload types, as decimal strings, found in the rtpmap lines of every media description
        /// already in the message being built; entries are added on each CreateSdpMediaDescription
        /// call and RegisterPayloadTypes avoids them.
        /// </summary>
        private List<String> _PayloadTypesRegisteredByOtherStreams = new List<String>();
        /// <summary>
        /// Although named _Outputs, this holds TIInput elements: downstream consumers that accept
        /// frames raised by this stream.
        /// </summary>
        private TIInputCollection _Outputs;
        /// <summary>
        /// Although named _Inputs, this holds TIOutput elements: upstream producers whose frames
        /// this stream sends.
        /// </summary>
        private TIOutputCollection _Inputs;
        /// <summary>
        /// Static payload types keyed by their decimal string, used to resolve numbers on a remote
        /// m= line that come without an rtpmap line.
        /// </summary>
        private Dictionary<String, TFormat> _WellKnownPayloadTypes;
        /// <summary>
        /// Set to true when a remote rtpmap carries ccm fir feedback; together with
        /// _RemoteSupportsPli it decides how FilterOutboundControlFrames rewrites key-frame
        /// requests.
        /// </summary>
        private bool _RemoteSupportsFir = false;
        /// <summary>
        /// Set to true when a remote rtpmap carries nack pli feedback; this flag also decides
        /// whether NACK is enabled after an answer.
        /// </summary>
        private bool _RemoteSupportsPli = false;
        /// <summary>
        /// Set to true when the remote description lists a RED or ULPFEC format.
        /// </summary>
        private bool _RemoteSupportsFec = false;
        /// <summary>
        /// Used as a set of payload types for which the remote description asked for REMB feedback;
        /// the stored values are 0 and only the keys matter.
        /// </summary>
        private Dictionary<int,int> _RemoteSupportedRembPayloadTypes = new Dictionary<int,int>();
        /// <summary>
        /// Time, from Scheduler.GetCurrentTime, at which MaxInputBitrate last recomputed its value.
        /// </summary>
        private long _LastBitrateChange = 0;
        /// <summary>
        /// Cached result of MaxInputBitrate; -1 forces a computation on the first read.
        /// </summary>
        private int _LastBitrateSet = -1;
        /// <summary>
        /// Sequence number written into FIR entries; it only changes through
        /// IncrementFirSequenceNumber and wraps at 256.
        /// </summary>
        private int _FirSequenceNumber = 0;
        /// <summary>
        /// Built on first access of the RtpHeaderExtensionRegistry property from the
        /// absolute-sender-time policy and directions current at that moment.
        /// </summary>
        private HeaderExtensionRegistry _RtpHeaderExtensionRegistry;
        /// <summary>
        /// Absolute-sender-time direction taken from local descriptions; Unset means no local
        /// description has spoken yet and is treated as able to send and receive.
        /// </summary>
        private StreamDirection _AbsoluteSenderTimeLocalDirection = StreamDirection.Unset;
        /// <summary>
        /// Absolute-sender-time direction taken from remote descriptions;
        /// AbsoluteSenderTimeDirection intersects it with the local one.
        /// </summary>
        private StreamDirection _AbsoluteSenderTimeRemoteDirection = StreamDirection.Unset;

        /// <summary>
        /// Constructs a media stream.
        /// </summary>
        /// <param name="type">The media type.</param>
        /// <param name="jitterConfig">The jitter config.</param>
        public MediaStream(StreamType type, JitterConfig jitterConfig)
            : base(type)
        {
            // The setter calls the virtual ProcessBandwidthAdapatationPolicyChange, so a derived
            // override runs here before the derived constructor body has run.
            BandwidthAdaptationPolicy = BandwidthAdaptationPolicy.Disabled;
            MultiplexingSupported = true;
            JitterConfig = jitterConfig;
            // CreateMediaFormatCollection is abstract, so the derived implementation is called
            // before its own constructor body runs and must not depend on state that body sets up.
            RtpParameters = new Rtp.Parameters<TFormat, TFormatCollection>(CreateMediaFormatCollection());

            // input/output

            _Outputs = CreateInputCollection((TIOutput)((object)this));
            // The producer collection is owned by the stream acting as a TIInput, mirroring the
            // consumer collection above.
            _Inputs = CreateOutputCollection((TIInput)((object)this));

            // codecs

            _LocalFormatRegistry = CreateMediaFormatCollection();
            // Starts empty; while it stays empty, CreateSdpMediaDescription treats every call as a
            // first negotiation and assigns fresh payload types.
            _RemoteFormatRegistry = CreateMediaFormatCollection();

            // Static payload types of RFC 3551; each format is created with its number as the
            // payload type so it matches when a remote m= line lists the number alone.
            _WellKnownPayloadTypes = new Dictionary<String, TFormat>
            {
                // audio
                { "0", CreateFormat("PCMU", 8000, null, 0) },
                { "3", CreateFormat("GSM", 8000, null, 3) },
                { "4", CreateFormat("G723", 8000, null, 4) },
                { "5", CreateFormat("DVI4", 8000, null, 5) },
                { "6", CreateFormat("DVI4", 16000, null, 6) },
                { "7", CreateFormat("LPC", 8000, null, 7) },
                { "8", CreateFormat("PCMA", 8000, null, 8) },
                { "9", CreateFormat("G722", 8000, null, 9) },
                { "10", CreateFormat("L16", 44100, null, 10) },
                { "11", CreateFormat("L16", 44100, null, 11) },
                { "12", CreateFormat("QCELP", 8000, null, 12) },
                { "13", CreateFormat("CN", 8000, null, 13) },
                { "14", CreateFormat("MPA", 90000, null, 14) },
                { "15", CreateFormat("G728", 8000, null, 15) },
                { "16", CreateFormat("DVI4", 11025, null, 16) },
                { "17", CreateFormat("DVI4", 22050, null, 17) },
                { "18", CreateFormat("G729", 8000, null, 18) },

                // video
                { "25", CreateFormat("CelB", 90000, null, 25) },
                { "26", CreateFormat("JPEG", 90000, null, 26) },
                { "28", CreateFormat("nv", 90000, null, 28) },
                { "31", CreateFormat("H261", 90000, null, 31) },
                { "32", CreateFormat("MPV", 90000, null, 32) },
                { "33", CreateFormat("MP2T", 90000, null, 33) },
                // others
                { "34", CreateFormat("H263", 90000, null, 34) }
            };
        }

        /// <summary>
        /// Detaches the transport after the base reset; assigning null through the property skips
        /// all of the event wiring in the setter.
        /// </summary>
        internal override void Reset()
        {
            base.Reset();
            RtpTransport = null;
        }

        #region Properties

        #region BandwidthAdaptationPolicy

        /// <summary>
        /// Gets or sets the bandwidth adaptation policy.
        /// </summary>
        /// <value>
        /// The bandwidth adaptation policy.
        /// </value>
        public BandwidthAdaptationPolicy BandwidthAdaptationPolicy
        {
            get
            {
                return _BandwidthAdaptationPolicy;
            }
            set
            {
                // The hook runs before the field is written, so an override reading
                // BandwidthAdaptationPolicy still sees the old value and gets the new one only
                // through its argument.
                ProcessBandwidthAdapatationPolicyChange(value);

                _BandwidthAdaptationPolicy = value;
            }
        }

        /// <summary>
        /// Invoked when the BAP policy is changed.
        /// </summary>
        /// <param name="policy">The BAP policy.</param>
        protected virtual void ProcessBandwidthAdapatationPolicyChange(BandwidthAdaptationPolicy policy)
        {
            // The default hook only notifies listeners; derived streams can override it to react
            // to the policy before it is stored.
            RaiseBandwidthAdaptationPolicyChange();
        }

        private void RaiseBandwidthAdaptationPolicyChange()
        {
            // Copying the event into a local before the null check keeps a subscriber that leaves
            // between the check and the call from causing a null invocation.
            Action1<Stream> handler = OnBandwidthAdaptationPolicyStateChange;
            if (handler != null)
                handler(this);
        }

        /// <summary>
        /// Internal listeners receive the stream itself after each policy assignment, even when the
        /// value does not change.
        /// </summary>
        internal event Action1<Stream> OnBandwidthAdaptationPolicyStateChange;

        #endregion

        #region Persistent

        /// <summary>
        /// Gets a value indicating whether or not this stream contains persistent state.
        /// </summary>
        /// <value>
        /// <c>true</c> if this stream is persistent; otherwise, <c>false</c>.
        /// </value>
        public bool Persistent
        {
            get
            {
                // Fixed at false for every media stream.
                return false;
            }
        }

        /// <summary>
        /// Invoked when the stream processes a frame.
        /// </summary>
        public event Action1<TFrame> OnProcessFrame;

        /// <summary>
        /// Invoked when the stream raises a frame.
        /// </summary>
        public event Action1<TFrame> OnRaiseFrame;

        /// <summary>
        /// Invoked when the stream processes control frames.
        /// </summary>
        public event Action1<MediaControlFrame[]> OnProcessControlFrames;

        /// <summary>
        /// Invoked when the stream raises control frames.
        /// </summary>
        public event Action1<MediaControlFrame[]> OnRaiseControlFrames;

        #endregion

        #region LocalMedia

        /// <summary>
        /// Gets the local media associated with this stream.
        /// </summary>
        /// <value>
        /// The local media.
        /// </value>
        public LocalMedia LocalMedia { get; protected set; }

        #endregion

        #region RemoteMedia

        /// <summary>
        /// Gets the remote media associated with this stream.
        /// </summary>
        /// <value>
        /// The remote media.
        /// </value>
        public RemoteMedia RemoteMedia { get; protected set; }

        #endregion

        #region RtpTransport

        /// <summary>
        /// Gets or sets the RTP transport.
        /// </summary>
        /// <value>
        /// The RTP transport.
        /// </value>
        internal Rtp.Transport<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> RtpTransport
        {
            get
            {
                return _RtpTransport;
            }
            set
            {
                // The field is written first so SetRtpTransportDirection, called next, sees the
                // new transport.
                _RtpTransport = value;

                if (_RtpTransport != null)
                {
                    // The current direction is pushed at once, then kept in step through
                    // OnDirectionChange; removing before adding keeps a single subscription when
                    // the setter runs more than once.
                    SetRtpTransportDirection();
                    OnDirectionChange -= SetRtpTransportDirection;
                    OnDirectionChange += SetRtpTransportDirection;

                    // Control frames the transport wants to send are handed to the
                    // OnProcessControlFrames handlers; the remove-then-add pair keeps the same
                    // delegate from being attached twice.
                    _RtpTransport.OnSendControlFrames -= OnProcessControlFrames;
                    _RtpTransport.OnSendControlFrames += OnProcessControlFrames;

                    // When the transport reaches Started, a video stream asks for a full key frame
                    // with a FIR at sequence number 0, disabled-state listeners are told, and
                    // InputFormat is set from the stream direction.
                    _RtpTransport.OnStateChange += (MediaTransport) =>
                        {
                            if (MediaTransport.State == MediaTransportState.Started)
                            {
                                if (Type == StreamType.Video)
                                    RaiseControlFrames(new FirControlFrame[] { new FirControlFrame(new FirEntry(0)) });

                                RaiseDisabledChange();

                                SetInputFormat();
                            }
                        };
                }
            }
        }

        /// <summary>
        /// Copies the stream direction onto the transport; calls with no transport attached do
        /// nothing.
        /// </summary>
        private void SetRtpTransportDirection()
        {
            if (_RtpTransport != null)
               _RtpTransport.Direction = Direction;
        }

        /// <summary>
        /// Sets the send-side format from the direction: SendOnly and SendReceive use
        /// PreferredFormat, while ReceiveOnly and every other direction clear it.
        /// </summary>
        void SetInputFormat()
        {
            if (Direction == StreamDirection.ReceiveOnly)
            {
                InputFormat = null;
            }
            else if (Direction == StreamDirection.SendOnly)
            {
                InputFormat = PreferredFormat;
            }
            else if (Direction == StreamDirection.SendReceive)
            {
                InputFormat = PreferredFormat;
            }
            else
            {
                InputFormat = null;
            }
        }

        /// <summary>
        /// The format chosen by negotiation, read from the negotiated-format collection that
        /// SetNegotiatedFormats fills.
        /// </summary>
        internal TFormat PreferredFormat
        {
            get
            {
                return RtpParameters.NegotiatedFormats.Value;
            }
        }

        #endregion

        #region RtpParameters

        /// <summary>
        /// Gets the RTP parameters.
        /// </summary>
        /// <value>
        /// The RTP parameters.
        /// </value>
        internal Rtp.Parameters<TFormat, TFormatCollection> RtpParameters { get; private set; }

        #endregion

        #region Multiplexed

        /// <summary>
        /// Gets a value indicating whether or not the stream is multiplexed.
        /// </summary>
        /// <value>
        /// <c>true</c> if the stream is multiplexed; otherwise, <c>false</c>.
        /// </value>
        public bool Multiplexed
        {
            get
            {
                // With no separate RTCP core transport, RTP and RTCP share CoreTransportRtp, which
                // is what multiplexed means here.
                return (CoreTransportRtcp == null);
            }
        }

        #endregion

        #region MultiplexingSupported

        /// <summary>
        /// Gets or sets whether or not the stream supports multiplexing. Updated upon exchange of an SDP description.
        /// </summary>
        /// <value>
        /// <c>true</c> if the stream is multiplexed; otherwise, <c>false</c>.
        /// </value>
        public bool MultiplexingSupported { get; internal set; }

        #endregion

        #region InputFormat

        /// <summary>
        /// Gets the input format.
        /// </summary>
        /// <value>
        /// The input format.
        /// </value>
        public TFormat InputFormat { get; protected set; }

        #endregion

        #region OutputFormat

        /// <summary>
        /// Gets the output format.
        /// </summary>
        /// <value>
        /// The output format.
        /// </value>
        public TFormat OutputFormat { get; protected set; }

        #endregion

        #region RedFecPolicy

        /// <summary>
        /// Gets or sets a setting for whether or not to disable outbound RED/FEC.
        /// </summary>
        /// <remarks>
        /// If outbound RED/FEC is disabled, no RED or FEC will be actively generated and sent. This policies are assumed to be negotiated (to be implicitly enabled after a successful offer/answer). The minimum jitter buffer latency will not satisfy the redundancy requirements if FEC is disabled.
        /// </remarks>
        /// <value>Whether or not to disable outbound RED/FEC.</value>
        public RedFecPolicy RedFecPolicy
        {
            get
            {
                return _RedFecPolicy;
            }
            set
            {
                // Negotiated is refused with a logged error; for every value the stored policy
                // becomes Disabled and RED/FEC is switched off.
                if (value == VALMEBEX.IceLink.RedFecPolicy.Negotiated)
                {
                    _log.Error("Red FEC Negotiated policy is currently not supported. Defaulting to Red FEC Disabled.");
                }

                _RedFecPolicy = VALMEBEX.IceLink.RedFecPolicy.Disabled;
                // Passing false to RedFecEnabled never throws, so this line is safe for audio
                // streams too.
                RedFecEnabled = false;
            }
        }

        #endregion

        #region RedFecConfig

        /// <summary>
        /// Gets or sets the RED/FEC config.
        /// </summary>
        /// <value>The RED/FEC config.</value>
        public RedFecConfig RedFecConfig
        {
            get
            {
                // The config is created lazily on first read: audio is always disabled, while
                // video is disabled only if negotiation has not begun and the policy is Disabled;
                // otherwise it starts enabled.
                if (_RedFecConfig == null)
                {
                    bool disabled = false;

                    if (Type == StreamType.Audio)
                    {
                        disabled = true;
                    }
                    // current policy represents the current user's intent to disable RED/FEC in the event that they haven't explicitly set the RedFecConfig according to their policy
                    else if (!_StartedOriginalNegotiation)
                    {
                        // Example: a video stream whose policy was set to Disabled before
                        // negotiation gets a config with Disabled set to true.
                        disabled = RedFecPolicy == RedFecPolicy.Disabled;
                    }

                    _RedFecConfig = new RedFecConfig()
                    {
                        Disabled = disabled
                    };
                }

                return _RedFecConfig;
            }
            private set
            {
                _RedFecConfig = value;
            }
        }

        #endregion

        #region RedFecEnabled

        /// <summary>
        /// Gets or sets a flag which determines whether or not RED/FEC is enabled.
        /// </summary>
        /// <value>Whether or not RED/FEC is enabled.</value>
        public bool RedFecEnabled
        {
            get
            {
                // Reading this may create RedFecConfig through its lazy getter.
                return !RedFecConfig.Disabled;
            }
            private set
            {
                // Only enabling RED/FEC on audio throws; disabling it is accepted for every stream
                // type.
                if (Type == StreamType.Audio && value)
                {
                    throw new Exception("RED FEC is not supported for Audio streams.");
                }

                // The flag lives in the config object, so replacing RedFecConfig also changes what
                // RedFecEnabled reports.
                RedFecConfig.Disabled = !value;
            }
        }

        #endregion

        #region NackPolicy

        /// <summary>
        /// Gets or sets a setting for whether or not to disable outbound/inbound NACK.
        /// </summary>
        /// <remarks>
        /// If outbound/inbound NACK is disabled, no buffering will take place and no NACK will be actively generated or sent. This policies are assumed to be negotiated (to be implicitly enabled after a successful offer/answer). The minimum jitter buffer latency will not satisfy the redundancy requirements of NACK if NACK is disabled.
        /// </remarks>
        /// <value>Whether or not to disable outbound/inbound NACK.</value>
        public NackPolicy NackPolicy
        {
            get
            {
                return _NackPolicy;
            }
            set
            {
                // Only two transitions act: Disabled to Negotiated, allowed only before the first
                // negotiation has begun, and Negotiated to Disabled, which also switches off NACK
                // buffering; assigning the current value does nothing.
                if (_NackPolicy == NackPolicy.Disabled && value == NackPolicy.Negotiated)
                {
                    if (!_StartedOriginalNegotiation)
                    {
                        _NackPolicy = VALMEBEX.IceLink.NackPolicy.Negotiated;
                    }
                    else
                    {
                        // Once negotiation has begun, NACK cannot be turned back on, since the
                        // offer has already been written without NACK feedback.
                        throw new Exception("Cannot set NACK policy to Negotiated after the original session description negotiation has commenced.");
                    }
                }
                else if (_NackPolicy == NackPolicy.Negotiated && value == NackPolicy.Disabled)
                {
                    _NackPolicy = VALMEBEX.IceLink.NackPolicy.Disabled;
                    // NACK is switched off at once, not at the next negotiation.
                    NackEnabled = false;
                }
            }
        }

        #endregion

        #region NackConfig

        /// <summary>
        /// Gets or sets the NACK configuration.
        /// </summary>
        /// <value>The NACK configuration.</value>
        public NackConfig NackConfig
        {
            get
            {
                // Built lazily with the same rules as RedFecConfig: audio is always disabled, and
                // video is disabled before negotiation only if the policy is Disabled.
                if (_NackConfig == null)
                {
                    bool disabled = false;

                    if (Type == StreamType.Audio)
                    {
                        disabled = true;
                    }
                    // current policy represents the current user's intent to disable Nack in the event that they haven't explicitly set the NackConfig according to their policy
                    else if (!_StartedOriginalNegotiation)
                    {
                        disabled = NackPolicy == NackPolicy.Disabled;
                    }

                    _NackConfig = new NackConfig()
                    {
                        DisableBuffering = disabled
                    };

                    // A disabled config also sets both buffer lengths to zero so no packets are
                    // kept for retransmission.
                    if (disabled)
                    {
                        _NackConfig.ReceiveBufferLength = 0;
                        _NackConfig.SendBufferLength = 0;
                    }
                }

                return _NackConfig;
            }
            private set
            {
                _NackConfig = value;
            }
        }

        #endregion

        #region NackEnabled

        /// <summary>
        /// Gets or sets whether or not NACK is enabled.
        /// </summary>
        /// <value>Whether or not NACK is enabled.</value>
        public bool NackEnabled
        {
            get
            {
                // Reading this may create NackConfig through its lazy getter.
                return !NackConfig.DisableBuffering;
            }
            private set
            {
                // Enabling NACK on audio throws; ProcessSdpMediaDescription only ever passes false
                // for audio.
                if (Type == StreamType.Audio && value)
                {
                    throw new Exception("Nack is not supported for Audio streams.");
                }

                // Only DisableBuffering changes here; the buffer lengths set when the config was
                // created stay as they were.
                NackConfig.DisableBuffering = !value;
            }
        }

        #endregion

        #region RembPolicy

        /// <summary>
        /// Gets or sets the REMB policy.
        /// </summary>
        /// <value>The REMB policy.</value>
        public RembPolicy RembPolicy
        {
            get
            {
                return _RembPolicy;
            }
            internal set
            {
                // Turning REMB on from Disabled after negotiation has begun throws; every other
                // change, including turning it off, is stored.
                if (_RembPolicy == RembPolicy.Disabled && value != RembPolicy.Disabled && _StartedOriginalNegotiation)
                {
                    throw new Exception("Cannot set Remb policy to Negotiated after the original session description negotiation has commenced.");
                }

                _RembPolicy = value;
            }
        }

        /// <summary>
        /// Gets whether or not REMB is enabled.
        /// </summary>
        public bool RembEnabled
        {
            get
            {
                // REMB is in use only with a Negotiated policy and at least one remote payload
                // type that asked for REMB feedback.
                return (_RembPolicy == RembPolicy.Negotiated && _RemoteSupportedRembPayloadTypes.Count > 0);
            }
        }

        #endregion

        #region JitterConfig

        /// <summary>
        /// Gets or sets the jitter config.
        /// </summary>
        /// <value>The jitter config.</value>
        public JitterConfig JitterConfig { get; private set; }

        #endregion

        #region DisableAutomaticReports

        /// <summary>
        /// Gets or sets whether or not to disable automatic feedback reports. You are responsible for manually generating reports when disabled.
        /// </summary>
        /// <value>Whether or not to disable automatic feedback reports.</value>
        public bool DisableAutomaticReports { get; set; }

        #endregion

        #endregion

        #region Frames

        /// <summary>
        /// Submits a frame for processing (sending).
        /// </summary>
        /// <param name="frame">The frame to process.</param>
        /// <returns>Whether or not the frame was successfully submitted.</returns>
        public virtual bool ProcessFrame(TFrame frame)
        {
            // Listeners see every submitted frame, including frames that are not sent because the
            // transport is missing or not started.
            Action1<TFrame> processFrameHandler = OnProcessFrame;
            if (processFrameHandler != null)
                processFrameHandler(frame);

            Rtp.Transport<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> rtpTransport = RtpTransport;
            // Frames are sent only while the transport is Started; otherwise the method returns
            // false and nothing is queued.
            if (rtpTransport != null && rtpTransport.State == MediaTransportState.Started)
            {
                // The clone keeps the frame's timestamp and duration but is stripped of its
                // buffers so that only one buffer is sent.
                TFrame clone = frame.Clone();
                clone.Timestamp = frame.Timestamp;
                clone.Duration = frame.Duration;

                clone.RemoveBuffers();
                // Scanning from the end keeps the last packetized buffer in the array. Example:
                // buffers [raw, encoded, packetized A, packetized B] send only B.
                for (int i = frame.Buffers.Length - 1; i >= 0; i--)
                {
                    TBuffer buffer = frame.Buffers[i];
                    if (buffer.Format.IsPacketized)
                    {
                        clone.AddBuffer(buffer);
                        break;
                    }
                }

                // A frame with no packetized buffer is logged but the empty clone is still sent
                // and the method still returns true.
                if (clone.Buffers.Length == 0)
                {
                    _log.Error("No packetized formats in frame for stream to send.");
                }

                rtpTransport.SendFrame(clone);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Submits a frame for receiving (raising).
        /// </summary>
        /// <param name="frame">The frame received.</param>
        internal virtual void ReceiveFrame(TFrame frame)
        {
            // Received frames skip any processing here and go straight to the consumers.
            RaiseFrame(frame);
        }

        /// <summary>
        /// Raises a frame to all outputs.
        /// </summary>
        /// <param name="frame">The frame to raise.</param>
        protected virtual void RaiseFrame(TFrame frame)
        {
            // The OnRaiseFrame event fires before delivery, whether or not a consumer takes the
            // frame.
            Action1<TFrame> raiseFrameHandler = OnRaiseFrame;
            if (raiseFrameHandler != null)
                raiseFrameHandler(frame);

            bool raisedFrame = false;
            // The frame reaches only the first enabled consumer whose input format has a buffer in
            // the frame and that accepts it. Example: consumers A disabled, B with a mismatched
            // format, C accepting, D matching; only C gets the frame.
            foreach (TIInput output in Outputs)
            {
                if (!output.Disabled && frame.HasBuffer(output.InputFormat))
                {
                    if (output.ProcessFrame(frame))
                    {
                        raisedFrame = true;
                        break;
                    }
                }
            }
            // A frame that no consumer took is dropped after a debug log.
            if (!raisedFrame)
            {
                _log.Debug("Stream could not raise frame to any outputs.");
            }
        }

        #endregion

        #region Feedback

        /// <summary>
        /// Processes the feedback received and indicated through event.
        /// </summary>
        /// <param name="controlFrames">The control frames.</param>
        public void ProcessControlFrames(MediaControlFrame[] controlFrames)
        {
            // Filtering runs only when the remote side lacks PLI or FIR support; with both
            // supported the frames pass unchanged.
            if (!_RemoteSupportsPli || !_RemoteSupportsFir)
            {
                controlFrames = FilterOutboundControlFrames(controlFrames);
            }

            // An array left empty after filtering is not sent, and nothing is sent while no
            // transport is attached.
            if (controlFrames.Length > 0)
            {
                Rtp.Transport<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> rtpTransport = RtpTransport;
                if (rtpTransport != null)
                    rtpTransport.SendControlFrames(controlFrames);
            }
        }

        /// <summary>
        /// Adapts key-frame requests to what the remote side supports, keeping all other control
        /// frames in their order.
        /// </summary>
        private MediaControlFrame[] FilterOutboundControlFrames(MediaControlFrame[] controlFrames)
        {
            List<MediaControlFrame> frames = new List<MediaControlFrame>();

            foreach (MediaControlFrame controlFrame in controlFrames)
            {
                // A PLI the remote cannot handle becomes a FIR when FIR is supported, using the
                // current FIR sequence number without advancing it; with neither supported it is
                // dropped.
                if (!_RemoteSupportsPli && controlFrame is PliControlFrame)
                {
                    if (_RemoteSupportsFir)
                    {
                        frames.Add(new FirControlFrame(new FirEntry(GetFirSequenceNumber())));
                    }
                    else
                    {
                        _log.Debug("Discarding outbound PLI control frame (no support on remote).");
                    }
                }
                else if (!_RemoteSupportsFir && controlFrame is FirControlFrame)
                {
                    if (_RemoteSupportsPli)
                    {
                        frames.Add(new PliControlFrame());
                    }
                    else
                    {
                        _log.Debug("Discarding outbound FIR control frame (no support on remote).");
                    }
                }
                else
                {
                    // Example: with FIR-only support, [PLI, report] becomes [FIR(current sequence
                    // number), report].
                    frames.Add(controlFrame);
                }
            }

            return frames.ToArray();
        }

        /// <summary>
        /// Control frames from the transport go back toward the producers through
        /// RaiseControlFrames.
        /// </summary>
        internal void ReceiveControlFrames(MediaControlFrame[] controlFrames)
        {
            RaiseControlFrames(controlFrames);
        }

        /// <summary>
        /// Raises feedback to all outputs.
        /// </summary>
        /// <param name="controlFrames">The control frames.</param>
        protected internal void RaiseControlFrames(MediaControlFrame[] controlFrames)
        {
            // Listeners are told first, then each enabled producer gets the whole array; disabled
            // producers are skipped.
            Action1<MediaControlFrame[]> raiseControlFramesHandler = OnRaiseControlFrames;
            if (raiseControlFramesHandler != null)
                raiseControlFramesHandler(controlFrames);

            foreach (TIOutput output in Inputs)
            {
                if (!output.Disabled)
                {
                    // The loss lines are built only when both debug and verbose logging are on, so
                    // the nested loops cost nothing otherwise.
                    if (_log.IsDebugEnabled)
                    {
                        foreach (MediaControlFrame controlFrame in controlFrames)
                        {
                            if (controlFrame is ReportControlFrame)
                            {
                                foreach (ReportBlock reportBlock in ((ReportControlFrame)controlFrame).ReportBlocks)
                                {
                                    if (_log.IsVerboseEnabled)
                                    {
                                        // One line is written for each report block, per producer,
                                        // so the same report is logged once for each enabled
                                        // producer.
                                        _log.Verbose("Feedback report (" + output.OutputFormat.FullName + "): " + Utility.FormatDoubleAsPercent(reportBlock.PercentLost, 2) + " packet loss (" + reportBlock.CumulativeNumberOfPacketsLost + " cumulative packets lost)");
                                    }
                                }
                            }
                        }
                    }

                    // Each producer gets the same array instance, so changes one producer makes to
                    // it are seen by the next.
                    output.ProcessControlFrames(controlFrames);
                }
            }
        }

        #endregion

        #region Outputs

        /// <summary>
        /// Gets the input instance if there is exactly one.
        /// </summary>
		/// <remarks>
		/// Use <see cref="Outputs"/> if for outputs beyond the first.
		/// </remarks>
        /// <value>
        /// The input instance if there is exactly one; otherwise, <c>null</c>.
        /// </value>
        public TIInput Output
        {
            get
            {
                // Reads the collection's single value, used by GetStats for receiver track
                // statistics.
                return _Outputs.Value;
            }
        }

        /// <summary>
        /// Gets the outputs.
        /// </summary>
        /// <value>
        /// The outputs.
        /// </value>
        public TIInput[] Outputs
        {
            get
            {
                return _Outputs.Values;
            }
        }

        /// <summary>
        /// Adds an output to the stream.
        /// </summary>
        /// <param name="output">The output to add.</param>
        public void AddOutput(TIInput output)
        {
            // The collection was created with this stream as its owner, so the consumer is
            // attached to this stream.
            _Outputs.Add(output);
        }

        /// <summary>
        /// Adds a set of output to the stream.
        /// </summary>
        /// <param name="outputs">The outputs to add.</param>
        public void AddOutputs(TIInput[] outputs)
        {
            // Adds several consumers in one call; DirectionCapabilities counts them in the next
            // negotiation.
            _Outputs.AddMany(outputs);
        }

        /// <summary>
        /// Removes an output from the stream.
        /// </summary>
        /// <param name="output">The output to remove.</param>
        /// <returns>Whether or not the output was removed.</returns>
        public bool RemoveOutput(TIInput output)
        {
            // Returns the collection's result of the removal.
            return _Outputs.Remove(output);
        }

        /// <summary>
        /// Removes a set of outputs from the stream.
        /// </summary>
        /// <param name="outputs">The outputs to remove.</param>
        /// <returns>Whether or not the outputs were removed.</returns>
        public bool RemoveOutputs(TIInput[] outputs)
        {
            return _Outputs.RemoveMany(outputs);
        }

        /// <summary>
        /// Removes all outputs from the stream.
        /// </summary>
        public void RemoveOutputs()
        {
            // Removing every consumer makes DirectionCapabilities drop receive in the next
            // negotiation.
            _Outputs.RemoveAll();
        }

        /// <summary>
        /// Creates the inputs collection.
        /// </summary>
        /// <param name="output">The output that owns the inputs.</param>
        /// <returns>
        /// The inputs collection.
        /// </returns>
        protected abstract TIInputCollection CreateInputCollection(TIOutput output);

        #endregion

        #region Inputs

        /// <summary>
        /// Gets the input instance if there is exactly one.
        /// </summary>
		/// <remarks>
		/// Use <see cref="Inputs"/> if for inputs beyond the first.
		/// </remarks>
        /// <value>
        /// The input instance if there is exactly one; otherwise, <c>null</c>.
        /// </value>
        public TIOutput Input
        {
            get
            {
                // Reads the collection's single value, used by GetStats for sender track
                // statistics.
                return _Inputs.Value;
            }
        }

        /// <summary>
        /// Gets the inputs.
        /// </summary>
        /// <value>
        /// The inputs.
        /// </value>
        public TIOutput[] Inputs
        {
            get
            {
                return _Inputs.Values;
            }
        }

        /// <summary>
        /// Adds an input to the stream.
        /// </summary>
        /// <param name="input">The input to add.</param>
        public void AddInput(TIOutput input)
        {
            // Attaching a producer adds send to DirectionCapabilities and adds its output format
            // to the next offer.
            _Inputs.Add(input);
        }

        /// <summary>
        /// Adds a set of inputs to the stream.
        /// </summary>
        /// <param name="inputs">The inputs to add.</param>
        public void AddInputs(TIOutput[] inputs)
        {
            _Inputs.AddMany(inputs);
        }

        /// <summary>
        /// Removes an input from the stream.
        /// </summary>
        /// <param name="input">The input to remove.</param>
        /// <returns>Whether or not the input was removed.</returns>
        public bool RemoveInput(TIOutput input)
        {
            return _Inputs.Remove(input);
        }

        /// <summary>
        /// Removes a set of inputs from the stream.
        /// </summary>
        /// <param name="inputs">The inputs to remove.</param>
        /// <returns>Whether or not the inputs were removed.</returns>
        public bool RemoveInputs(TIOutput[] inputs)
        {
            return _Inputs.RemoveMany(inputs);
        }

        /// <summary>
        /// Removes all inputs from the stream.
        /// </summary>
        public void RemoveInputs()
        {
            _Inputs.RemoveAll();
        }

        /// <summary>
        /// Creates the outputs collection.
        /// </summary>
        /// <param name="input">The input that owns the outputs.</param>
        /// <returns>The outputs collection.</returns>
        protected abstract TIOutputCollection CreateOutputCollection(TIInput input);

        #endregion

        #region Formats

        /// <summary>
        /// Creates a media format collection.
        /// </summary>
        /// <returns>The media format collection.</returns>
        protected abstract TFormatCollection CreateMediaFormatCollection();

        /// <summary>
        /// Creates a format from an RTP map attribute.
        /// </summary>
        /// <param name="attribute">The RTP map attribute.</param>
        /// <returns>The format.</returns>
        protected abstract TFormat CreateFormat(VALMEBEX.IceLink.Sdp.Rtp.MapAttribute attribute);

        /// <summary>
        /// Creates a format.
        /// </summary>
        /// <param name="name">The format name.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="parameters">The format parameters.</param>
        /// <param name="payloadType">The payload type.</param>
        /// <returns>The format.</returns>
        protected abstract TFormat CreateFormat(string name, int clockRate, string parameters, int payloadType);

        #endregion

        #region Negotiation

        /// <summary>
        /// Gets the direction capabilities.
        /// </summary>
        /// <value>
        /// The direction capabilities.
        /// </value>
        internal override StreamDirection DirectionCapabilities
        {
            get
            {
                // Capabilities come from what is attached, not from any setting. Example: one
                // producer and no consumers gives SendOnly; nothing attached gives Inactive.
                bool outgoing = (Inputs.Length > 0);
                bool incoming = (Outputs.Length > 0);

                if (outgoing && incoming)
                {
                    return StreamDirection.SendReceive;
                }
                else if (outgoing)
                {
                    return StreamDirection.SendOnly;
                }
                else if (incoming)
                {
                    return StreamDirection.ReceiveOnly;
                }
                else
                {
                    return StreamDirection.Inactive;
                }
            }
        }

        /// <summary>
        /// Processes the SDP media description for validation and information gathering for inputs.
        /// </summary>
        /// <param name="mediaDescription">The media description.</param>
        /// <param name="isOffer">Whether or not this is an offer.</param>
        /// <param name="isLocalDescription">Whether or not this is a local description.</param>
        /// <returns>An error or <c>null</c> if successful.</returns>
        public Error ProcessSdpMediaDescriptionFromInput(VALMEBEX.IceLink.Sdp.MediaDescription mediaDescription, bool isOffer, bool isLocalDescription)
        {
            // Returns null with no checks, so as a producer-side element this stream accepts every
            // description.
            return null;
        }

        /// <summary>
        /// Processes the SDP media description for validation and information gathering for outputs.
        /// </summary>
        /// <param name="mediaDescription">The media description.</param>
        /// <param name="isOffer">Whether or not this is an offer.</param>
        /// <param name="isLocalDescription">Whether or not this is a local description.</param>
        /// <returns>An error or <c>null</c> if successful.</returns>
        public Error ProcessSdpMediaDescriptionFromOutput(VALMEBEX.IceLink.Sdp.MediaDescription mediaDescription, bool isOffer, bool isLocalDescription)
        {
            // Returns null with no checks, so as a consumer-side element this stream accepts every
            // description.
            return null;
        }

        /// <summary>
        /// Creates the SDP media description.
        /// </summary>
        /// <param name="sdpMessage">The sdp message.</param>
        /// <param name="supportSdes">Whether or not to support Sdes, if applicable.</param>
        /// <param name="isOffer">Whether or not this is an offer.</param>
        /// <param name="renegotiation">Whether or not this is a renegotiation.</param>
        /// <returns>The created media description.</returns>
        public override VALMEBEX.IceLink.Sdp.MediaDescription CreateSdpMediaDescription(VALMEBEX.IceLink.Sdp.Message sdpMessage, bool supportSdes, bool isOffer, bool renegotiation)
        {
            // The canonical name is copied first so the base description and later CNAME checks in
            // ValidateSsrcAttribute use the same value.
            RtpParameters.CanonicalName = CanonicalName;

            VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription = base.CreateSdpMediaDescription(sdpMessage, supportSdes, isOffer, renegotiation);

            // rtcp-mux is written only while multiplexing is still supported;
            // ProcessSdpMediaDescription ANDs this flag with each description, so once cleared it
            // stays cleared.
            if (MultiplexingSupported)
            {
                sdpMediaDescription.AddMediaAttribute(new Sdp.Rtcp.MuxAttribute());
            }

            // The a=rtcp line is written only when something is attached; the address comes from
            // the RTCP transport when a separate one exists and from the RTP transport otherwise.
            if (DirectionCapabilities != StreamDirection.Inactive)
            {
                string connectionAddress = "0.0.0.0";
                int connectionPort = 9;
                CoreTransport coreTransport = (CoreTransportRtcp == null ? CoreTransportRtp : CoreTransportRtcp);
                if (coreTransport != null)
                {
                    TransportAddress transportAddress = ObtainLikelyTransportAddress(coreTransport);
                    connectionAddress = transportAddress.IPAddress;
                    connectionPort = transportAddress.Port;
                }
                else
                {
                    // With no core transport, the address stays 0.0.0.0.
                    connectionPort = 0; // RFC 4566 Section 5.14 Media Descriptions - "m="
                }

                // A disabled stream advertises port 0 for RTCP whatever its transport address is.
                sdpMediaDescription.AddMediaAttribute(new VALMEBEX.IceLink.Sdp.Rtcp.Attribute(
                    Disabled ? 0 : connectionPort,
                    connectionAddress
                ));
            }

            // determine direction

            StreamDirection direction;
            // A renegotiation offer advertises the direction the caller asked for through the
            // pending direction; anything else starts from the current direction.
            if (isOffer && RenegotiationPending)
            {
                direction = PendingLocalDirection;
            }
            else
            {
                direction = Direction;
            }

            // On a first negotiation, LocalDirection is reconciled with what is attached: Unset
            // takes the capabilities, a send-only wish with receive-only capability (or the
            // reverse) becomes Inactive, and no capability gives Inactive. Example: LocalDirection
            // SendOnly with only consumers attached becomes Inactive; SendReceive is left as it
            // is.
            if (!renegotiation)
            {
                if (LocalDirection == StreamDirection.Unset)
                {
                    LocalDirection = DirectionCapabilities;
                }
                else
                {
                    if (DirectionCapabilities == StreamDirection.ReceiveOnly)
                    {
                        if (LocalDirection == StreamDirection.SendOnly)
                        {
                            LocalDirection = StreamDirection.Inactive;
                        }
                    }
                    else if (DirectionCapabilities == StreamDirection.SendOnly)
                    {
                        if (LocalDirection == StreamDirection.ReceiveOnly)
                        {
                            LocalDirection = StreamDirection.Inactive;
                        }
                    }
                    else if (DirectionCapabilities == StreamDirection.Inactive)
                    {
                        LocalDirection = StreamDirection.Inactive;
                    }
                }

                // An offer states the local wish, while an answer states the direction already
                // agreed.
                if (isOffer)
                {
                    direction = LocalDirection;
                }
                else
                {
                    direction = Direction;
                }
            }

            // add direction

            VALMEBEX.IceLink.Sdp.DirectionAttribute directionAttribute = VALMEBEX.IceLink.Sdp.DirectionAttribute.GenerateDirectionAttribute(direction);
            sdpMediaDescription.AddMediaAttribute(directionAttribute);

            // create rtp map attributes

            foreach (VALMEBEX.IceLink.Sdp.MediaDescription currMediaDescription in sdpMessage.MediaDescriptions)
            {
                foreach (VALMEBEX.IceLink.Sdp.Rtp.MapAttribute currMapAttribute in currMediaDescription.GetRtpMapAttributes())
                {
                    _PayloadTypesRegisteredByOtherStreams.Add(currMapAttribute.PayloadType.ToString());
                }
            }

            // Must run after the collection above, since it reads
            // _PayloadTypesRegisteredByOtherStreams.
            RegisterPayloadTypes();

            sdpMediaDescription.Media.MediaType = Sdp.MediaType.FromStreamType(Type);

            // With encryption, DTLS selects the UDP/TLS/RTP/SAVPF protocol and SDES selects
            // RTP/SAVPF; without encryption RTP/AVPF is used; audio and video are treated alike
            // and other types keep what the base description set.
            if (EncryptionMode != EncryptionMode.Null)
            {
                if (UseDtls)
                {
                    if (Type == StreamType.Video)
                    {
                        sdpMediaDescription.Media.TransportProtocol = Sdp.Rtp.Media.UdpTlsRtpSavpfTransportProtocol;
                    }
                    else if (Type == StreamType.Audio)
                    {
                        sdpMediaDescription.Media.TransportProtocol = Sdp.Rtp.Media.UdpTlsRtpSavpfTransportProtocol;
                    }
                }
                else
                {
                    if (Type == StreamType.Video)
                    {
                        sdpMediaDescription.Media.TransportProtocol = Sdp.Rtp.Media.RtpSavpfTransportProtocol;
                    }
                    else if (Type == StreamType.Audio)
                    {
                        sdpMediaDescription.Media.TransportProtocol = Sdp.Rtp.Media.RtpSavpfTransportProtocol;
                    }
                }
            }
            else
            {
                if (Type == StreamType.Audio)
                {
                    sdpMediaDescription.Media.TransportProtocol = Sdp.Rtp.Media.RtpAvpfTransportProtocol;
                }
                else if (Type == StreamType.Video)
                {
                    sdpMediaDescription.Media.TransportProtocol = Sdp.Rtp.Media.RtpAvpfTransportProtocol;
                }
            }

            // The m= payload list comes from the payload-type registry in its order. Example:
            // formats at 0 and 96 give "0 96 ", with a trailing space.
            sdpMediaDescription.Media.FormatDescription = ObtainFormatDescriptions();

            VALMEBEX.IceLink.Sdp.Rtp.MapAttribute renewedMapAttribute = null;

            // FEC rtpmap lines are written only under a Negotiated RED/FEC policy; NACK feedback
            // is attached only to non-FEC formats under a Negotiated NACK policy.
            bool writeFecMapAttributes = (RedFecPolicy == RedFecPolicy.Negotiated);
            bool writeNackFeedbackAttribute = (NackPolicy == NackPolicy.Negotiated);

            foreach (TFormat format in _LocalFormatRegistry.Values)
            {
                // Only local formats whose payload type is in the registry get an rtpmap line.
                if (PayloadTypeIsRegistered(format.RegisteredPayloadType))
                {
                    bool isFec = FormatIsFec(format.Name);
                    if (!isFec || (isFec && writeFecMapAttributes))
                    {
                        renewedMapAttribute = new Sdp.Rtp.MapAttribute(
                            format.RegisteredPayloadType,
                            format.Name,
                            format.ClockRate,
                            format.Parameters
                        );

                        sdpMediaDescription.AddMediaAttribute(renewedMapAttribute);

                        if (writeNackFeedbackAttribute && !isFec)
                        {
                            Sdp.Rtcp.FeedbackAttribute nack = new Sdp.Rtcp.FeedbackAttribute(format.RegisteredPayloadType, Sdp.Rtcp.FeedbackAttributeType.Nack);
                            renewedMapAttribute.AddRelatedRtcpFeedbackAttribute(nack);
                        }
                    }

                    // REMB feedback is asked for on each registered payload type unless REMB is
                    // disabled.
                    if (RembPolicy != RembPolicy.Disabled)
                    {
                        Sdp.Rtcp.FeedbackAttribute remb = new Sdp.Rtcp.FeedbackAttribute(format.RegisteredPayloadType, Sdp.Rtcp.FeedbackAttributeType.Remb);
                        renewedMapAttribute.AddRelatedRtcpFeedbackAttribute(remb);
                    }
                }
            }

            // bandwidth

            foreach (VALMEBEX.IceLink.Sdp.Bandwidth bandwidth in sdpMediaDescription.Bandwidths)
            {
                // Bandwidth lines already on the description are removed so only the values below
                // remain.
                sdpMediaDescription.RemoveBandwidth(bandwidth);
            }

            // TIAS is LocalBandwidth times 1024 and AS is LocalBandwidth itself. Example: 512
            // gives TIAS 524288 and AS 512; ProcessSdpMediaDescription divides remote TIAS by 1024
            // the same way.
            if (LocalBandwidth > 0)
            {
                sdpMediaDescription.AddBandwidth(new VALMEBEX.IceLink.Sdp.Bandwidth(
                    "TIAS",
                    LocalBandwidth * 1024
                ));
                sdpMediaDescription.AddBandwidth(new VALMEBEX.IceLink.Sdp.Bandwidth(
                    "AS",
                    LocalBandwidth
                ));
            }

            // extension maps

            VALMEBEX.IceLink.Sdp.Attribute[] extAttributes = ObtainRtpExtMapAttributes(isOffer, renegotiation);
            // extmap lines come from the header-extension registry, with each direction narrowed
            // to the stream direction by ObtainRtpExtMapAttributes.
            foreach (VALMEBEX.IceLink.Sdp.Attribute extAttribute in extAttributes) {
                sdpMediaDescription.AddMediaAttribute(extAttribute);
            }

            return sdpMediaDescription;
        }

        private bool PayloadTypeIsRegistered(int payloadType)
        {
            // A payload type counts as registered when any format in the payload-type registry
            // carries it.
            return (GetRegisteredFormat(payloadType) != null);
        }

        private TFormat GetRegisteredFormat(int payloadType)
        {
            // Linear scan that returns the first match, so when two formats share a number the
            // earlier one wins.
            foreach (TFormat format in _PayloadTypeRegistry)
            {
                if (format.RegisteredPayloadType == payloadType)
                {
                    return format;
                }
            }

            return null;
        }

        private bool FormatIsFec(string formatName)
        {
            // Both RED and ULPFEC count as FEC; the names are compared exactly, case included.
            if (formatName == MediaFormat<TFormat>.RedName)
            {
                return true;
            }

            if (formatName == MediaFormat<TFormat>.UlpFecName)
            {
                return true;
            }

            return false;
        }

        private string ObtainFormatDescriptions()
        {
            StringBuilder formatDescriptions = new StringBuilder();

            foreach (TFormat format in _PayloadTypeRegistry)
            {
                // Negative payload types mean unregistered and are left out of the list.
                if (format.RegisteredPayloadType >= 0)
                {
                    formatDescriptions.Append(format.RegisteredPayloadType.ToString());
                    formatDescriptions.Append(" ");
                }
            }

            return formatDescriptions.ToString();
        }

        private void RegisterPayloadTypes()
        {
            // The payload-type registry is cleared only while no remote formats are known; after
            // that, existing entries stay so payload types remain stable across renegotiations.
            if (_RemoteFormatRegistry.Count == 0)
            {
                _PayloadTypeRegistry.Clear();
            }

            // The local registry is rebuilt on every call from the formats collected below.
            _LocalFormatRegistry.RemoveAll();

            // Clock rate of the first format that gets a payload type; RED and ULPFEC reuse it,
            // and 0 means no format was registered.
            int clockRate = 0;

            StreamDirection streamDirection = DirectionCapabilities;
            TFormatCollection formats;

            // SendOnly collects producers' formats, ReceiveOnly collects consumers' formats, and
            // SendReceive or Inactive collect the union of both.
            if (streamDirection == StreamDirection.SendOnly)
            {
                formats = ObtainInputFormats();
            }
            else if (streamDirection == StreamDirection.ReceiveOnly)
            {
                formats = ObtainOutputFormats();
            }
            else
            {
                formats = ObtainInputOutputFormatsUnion();
            }

            for (int i = 0; i < formats.Count; i++)
            {
                int formatPayloadTypeToRegister = -1;

                TFormat format = formats.Values[i];

                // Payload types are assigned only on a first negotiation; with remote formats
                // known, the format goes to AddLocalFormat with -1 and picks up the remote number
                // if the remote side has an equivalent.
                if (_RemoteFormatRegistry.Count == 0)
                {
                    // A static payload type is used unless another media description already
                    // claims it, in which case the format is logged and left unregistered.
                    if (format.StaticPayloadType >= 0)
                    {
                        string staticPayloadType = format.StaticPayloadType.ToString();
                        if (_PayloadTypesRegisteredByOtherStreams.Contains(staticPayloadType))
                        {
                            _log.Error(String.Format("Payload type {0} for {1} is already registered by another stream.", staticPayloadType, format.FullName));
                        }
                        else
                        {
                            formatPayloadTypeToRegister = format.StaticPayloadType;
                        }
                    }
                    else
                    {
                        // Dynamic types take the next offset value, skipping values other
                        // descriptions use. Example: offset 96 with 96 and 97 taken by others
                        // assigns 98 and leaves the offset at 99.
                        int rtpPayloadType = _RtpPayloadTypeDynamicOffset++;
                        while (_PayloadTypesRegisteredByOtherStreams.Contains(rtpPayloadType.ToString()))
                        {
                            rtpPayloadType = _RtpPayloadTypeDynamicOffset++;
                        }

                        formatPayloadTypeToRegister = rtpPayloadType;

                        // Past 127 the format is logged and dropped with -1; the offset is not
                        // reset.
                        if (formatPayloadTypeToRegister > _RtpPayloadTypeMaxOffset)
                        {
                            _log.Error(String.Format("Cannot add format {0}. Maximum dynamic payload types exceeded.", format.ToString()));
                            formatPayloadTypeToRegister = -1;
                        }
                    }
                }

                format.RegisteredPayloadType = formatPayloadTypeToRegister;

                AddLocalFormat(format);

                if (format.RegisteredPayloadType >= 0 && clockRate == 0)
                {
                    clockRate = format.ClockRate;
                }
            }

            // fec specific

            if (RedFecPolicy == RedFecPolicy.Negotiated && clockRate > 0)
            {
                if (Type == StreamType.Video)
                {
                    // we must negotiate RED
                    // FEC gets unprotected
                    // as per RFC 5109 section 5.1, an ssrc cannot contain both protected and unprotected FEC.
                    // https://tools.ietf.org/html/rfc5109#section-5.1
                    AddLocalFormat(CreateFormat(MediaFormat<TFormat>.RedName, clockRate, null, _RtpPayloadTypeDynamicOffset++));

                    // always send negotiated FEC packets
                    AddLocalFormat(CreateFormat(MediaFormat<TFormat>.UlpFecName, clockRate, null, _RtpPayloadTypeDynamicOffset++));
                }
                else
                {
                    // Audio streams under a Negotiated RED/FEC policy get no RED or ULPFEC
                    // formats.
                    _log.Debug("FEC is only supported for video streams.");
                }
            }
        }

        private void AddLocalFormat(TFormat format)
        {
            // Remembered so the registry check below looks up the number the format ends up with,
            // which is the remote one after a match.
            int originalPayloadType = format.RegisteredPayloadType;

            // During renegotiation an equivalent remote format supplies its payload type, so this
            // side keeps the number the remote side already uses.
            if (_RemoteFormatRegistry.Count > 0)
            {
                // we've already negotiated and we're renegotiating

                TFormat remoteKnown = _RemoteFormatRegistry.GetEquivalent(format);
                if (remoteKnown != null)
                {
                    // from our perspective, our local format now has the registered payload type from the remote party because they sent us an offer with our format
                    format.RegisteredPayloadType = remoteKnown.RegisteredPayloadType;
                    originalPayloadType = remoteKnown.RegisteredPayloadType;
                }
            }

            // Formats still at -1 are dropped from both registries.
            if (format.RegisteredPayloadType >= 0)
            {
                _LocalFormatRegistry.Add(format);

                // A format joins the payload-type registry only when no earlier format holds the
                // same number, so the first one registered for a number keeps it.
                if (!PayloadTypeIsRegistered(originalPayloadType) && format.RegisteredPayloadType >= 0)
                {
                    _PayloadTypeRegistry.Add(format);
                }
            }
        }

        /// <summary>
        /// Formats that producers emit, one per equivalence class, in producer order.
        /// </summary>
        private TFormatCollection ObtainInputFormats()
        {
            TFormatCollection formats = CreateMediaFormatCollection();

            foreach (TIOutput input in Inputs)
            {
                // Formats are cloned before being collected; RegisterPayloadTypes then writes
                // RegisteredPayloadType on these collected objects.
                if (!formats.HasEquivalent(input.OutputFormat))
                    formats.Add(input.OutputFormat.Clone());
            }

            return formats;
        }

        /// <summary>
        /// Formats that consumers accept, one per equivalence class, in consumer order.
        /// </summary>
        private TFormatCollection ObtainOutputFormats()
        {
            TFormatCollection formats = CreateMediaFormatCollection();

            foreach (TIInput output in Outputs)
            {
                if (!formats.HasEquivalent(output.InputFormat))
                    formats.Add(output.InputFormat.Clone());
            }

            return formats;
        }

        /// <summary>
        /// Producers come before consumers, and that order decides which formats get the earlier
        /// dynamic payload types.
        /// </summary>
        private TFormatCollection ObtainInputOutputFormatsUnion()
        {
            TFormatCollection formats = CreateMediaFormatCollection();

            foreach (TIOutput input in Inputs)
            {
                if (!formats.HasEquivalent(input.OutputFormat))
                    formats.Add(input.OutputFormat.Clone());
            }

            foreach (TIInput output in Outputs)
            {
                if (!formats.HasEquivalent(output.InputFormat))
                    formats.Add(output.InputFormat.Clone());
            }

            return formats;
        }

        /// <summary>
        /// Keeps only remote formats that have a local equivalent, returning the remote objects
        /// with the remote payload types.
        /// </summary>
        private TFormatCollection ObtainLocalRemoteFormatsUnion()
        {
            TFormatCollection formats = CreateMediaFormatCollection();

            foreach (TFormat remoteFormat in _RemoteFormatRegistry.Values)
            {
                if (_LocalFormatRegistry.HasEquivalent(remoteFormat))
                {
                    formats.Add(remoteFormat);
                }
            }

            return formats;
        }

        /// <summary>
        /// Processes the cached settings.
        /// </summary>
        protected internal override void ProcessCachedSettings()
        {
            base.ProcessCachedSettings();

            // A pending renegotiation makes the requested direction the local one once the cached
            // settings are applied.
            if (RenegotiationPending)
            {
                LocalDirection = PendingLocalDirection;
            }
        }

        /// <summary>
        /// Processes the SDP media description for validation and information gathering for streams.
        /// </summary>
        /// <param name="sdpMessage">The sdp message.</param>
        /// <param name="sdpMediaDescription">The sdp media description.</param>
        /// <param name="isLocalDescription">Whether or not this is a local description.</param>
        /// <param name="isOffer">Whether or not this is an offer.</param>
        /// <param name="isRenegotiation">Whether or not this is a renegotiation.</param>
        /// <returns>An error or <c>null</c> if successful.</returns>
        internal override Error ProcessSdpMediaDescription(VALMEBEX.IceLink.Sdp.Message sdpMessage, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, bool isLocalDescription, bool isOffer, bool isRenegotiation)
        {
            // Base errors end processing before any state here changes.
            Error err = base.ProcessSdpMediaDescription(sdpMessage, sdpMediaDescription, isLocalDescription, isOffer, isRenegotiation);
            if (err != null)
                return err;

            // determine direction

            StreamDirection currentDirection = sdpMediaDescription.StreamDirection;
            if (currentDirection == StreamDirection.Unset)
                currentDirection = sdpMessage.GetSessionLevelDirection();
            if (currentDirection == StreamDirection.Unset)
                currentDirection = StreamDirection.SendReceive;

            // determine and update rtp extension registry
            { 
                // Runs with the resolved direction because remote extmap entries without a
                // direction take the stream direction.
                UpdateRtpHeaderExtensionRegistry(sdpMessage, sdpMediaDescription, isLocalDescription, isOffer, isRenegotiation, currentDirection);
            }

            // multiplexing support

            bool descriptionSupportsMultiplexing = sdpMediaDescription.SupportsRtcpMultiplexing;
            if (!descriptionSupportsMultiplexing)
                descriptionSupportsMultiplexing = sdpMessage.GetSessionLevelRtcpMultiplexingSupport();

            MultiplexingSupported = (MultiplexingSupported && descriptionSupportsMultiplexing);

            // directions and validation

            if (isLocalDescription)
            {
                // A local description whose direction differs from Direction updates
                // LocalDirection; in an answer this is also logged at debug level.
                if (currentDirection != Direction)
                {
                    if (!isOffer)
                    {
                        _log.Debug("Local Stream direction was modified in outgoing SDP Answer message. This action may cause unintended consequences. Consider using Stream.ChangeDirection() interface instead.");
                    }

                    LocalDirection = currentDirection;
                }

                // Producers and consumers see the description too; their returned errors are not
                // checked here.
                foreach (TIOutput input in Inputs)
                {
                    input.ProcessSdpMediaDescriptionFromOutput(sdpMediaDescription, isOffer, isLocalDescription);
                }

                foreach (TIInput output in Outputs)
                {
                    output.ProcessSdpMediaDescriptionFromInput(sdpMediaDescription, isOffer, isLocalDescription);
                }

                // On a first negotiation, every local rtpmap must match a registered or local
                // format; the first failure returns a LocalDescriptionError.
                if (!isRenegotiation)
                {
                    foreach (VALMEBEX.IceLink.Sdp.Attribute attribute in sdpMediaDescription.GetRtpMapAttributes())
                    {
                        TFormat mapAttributeFormat = CreateFormat((VALMEBEX.IceLink.Sdp.Rtp.MapAttribute)attribute);
                        if (!ValidateMapAttribute(mapAttributeFormat, isLocalDescription))
                        {
                            string message = string.Format("Invalid local map attribute {0}.", attribute.ToString());
                            return new Error(ErrorCode.LocalDescriptionError, new Exception(message));
                        }
                    }
                }

                // For local descriptions the SSRC checks fill a missing CNAME value and record
                // each SSRC; their results are not used to reject the description.
                VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute[] ssrcAttributes = sdpMediaDescription.GetSsrcAttributes();
                foreach (VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute ssrcAttribute in ssrcAttributes)
                {
                    ValidateSsrcAttribute(ssrcAttribute, isLocalDescription);
                }

                // Fixed default ids used when no local media or track supplies one.
                string mediaStreamId = "TWVkaWFTdHJlYW0";
                if (LocalMedia != null)
                {
                    mediaStreamId = LocalMedia.Id;
                }

                string mediaStreamTrackId = "-";
                if (Type == StreamType.Audio)
                {
                    mediaStreamTrackId = "QXVkaW9UcmFjaw";
                    if (LocalMedia != null)
                    {
                        AudioTrack audioTrack = LocalMedia.AudioTrack;
                        if (audioTrack != null)
                        {
                            mediaStreamTrackId = audioTrack.Id;
                        }
                    }
                }
                else
                {
                    mediaStreamTrackId = "VmlkZW9UcmFjaw";
                    if (LocalMedia != null)
                    {
                        VideoTrack videoTrack = LocalMedia.VideoTrack;
                        if (videoTrack != null)
                        {
                            mediaStreamTrackId = videoTrack.Id;
                        }
                    }
                }

                // Each CNAME ssrc line gains three siblings on the same SSRC: msid set to "<stream
                // id> <track id>", mslabel set to the stream id, and label set to the track id.
                // Example: stream "s1" and track "t1" give msid "s1 t1".
                foreach (VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute ssrcAttribute in ssrcAttributes)
                {
                    if (ssrcAttribute.Name == Sdp.Rtp.SsrcAttributeName.CName)
                    {
                        sdpMediaDescription.AddMediaAttribute(new Sdp.Rtp.SsrcAttribute(
                            ssrcAttribute.SynchronizationSource,
                            Sdp.Rtp.SsrcAttributeName.MediaStreamId,
                            String.Format("{0} {1}", mediaStreamId, mediaStreamTrackId)
                        ));

                        sdpMediaDescription.AddMediaAttribute(new Sdp.Rtp.SsrcAttribute(
                            ssrcAttribute.SynchronizationSource,
                            Sdp.Rtp.SsrcAttributeName.MediaStreamLabel,
                            mediaStreamId
                        ));

                        sdpMediaDescription.AddMediaAttribute(new Sdp.Rtp.SsrcAttribute(
                            ssrcAttribute.SynchronizationSource,
                            Sdp.Rtp.SsrcAttributeName.Label,
                            mediaStreamTrackId
                        ));
                    }
                }
            }
            else
            {
                // The remote side's direction is stored as RemoteDirection.
                RemoteDirection = currentDirection;

                if (!isRenegotiation)
                {
                    // On a first negotiation the remote registry is rebuilt from the rtpmap lines
                    // that validate; ValidateMapAttribute can also add the matching local format
                    // to it.
                    _RemoteFormatRegistry.RemoveAll();
                    foreach (VALMEBEX.IceLink.Sdp.Attribute attribute in sdpMediaDescription.GetRtpMapAttributes())
                    {
                        TFormat mapAttributeFormat = CreateFormat((VALMEBEX.IceLink.Sdp.Rtp.MapAttribute)attribute);
                        if (ValidateMapAttribute(mapAttributeFormat, isLocalDescription))
                        {
                            _RemoteFormatRegistry.Add(mapAttributeFormat);
                        }
                    }

                    // https://tools.ietf.org/html/rfc4566:
                    // "If the 'a=rtpmap:' attribute (or any other with dynamic payload type) is not present for some of the
                    // payload types in the 'm=' field, then it is assumed that the payload types in question are bound to
                    // the media format as specified in [RFC3551]. In other words, the static payload types noted in RFC 3551 are assumed.
                    int[] payloadTypes = VALMEBEX.IceLink.Sdp.Rtp.Media.GetPayloadTypes(sdpMediaDescription.Media.FormatDescription);
                    if (payloadTypes != null)
                    {
                        TFormat wellKnownFormat = null;
                        foreach (int payloadType in payloadTypes)
                        {
                            if (_WellKnownPayloadTypes.TryGetValue(payloadType.ToString(), out wellKnownFormat))
                                if ((_RemoteFormatRegistry.GetEquivalent(wellKnownFormat) == null) && ValidateMapAttribute(wellKnownFormat, isLocalDescription))
                                    _RemoteFormatRegistry.Add(wellKnownFormat);
                        }
                    }
                }

                VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute[] remoteSsrcAttributes = sdpMediaDescription.GetSsrcAttributes();
                // Any remote SSRC that fails validation rejects the whole description with a
                // RemoteDescriptionError.
                if (remoteSsrcAttributes.Length > 0)
                {
                    foreach (VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute ssrcAttribute in remoteSsrcAttributes)
                    {
                        if (!ValidateSsrcAttribute(ssrcAttribute, isLocalDescription))
                        {
                            string message = string.Format("Remote description contains an invalid SSRC: {0}.", ssrcAttribute.ToString());
                            return new Error(ErrorCode.RemoteDescriptionError, new Exception(message));
                        }
                    }
                }
                else
                {
                    // until proof of an SSRC, everything that comes in is fine
                    RtpTransport.SrtpTransport.Listener.BypassSsrcCheck = true;
                }

                // RemoteBandwidth is -1 unless a positive TIAS line exists; the first such line is
                // divided by 1024 with truncation, and AS lines are ignored. Example: TIAS 1000000
                // gives 976.
                RemoteBandwidth = -1;
                foreach (VALMEBEX.IceLink.Sdp.Bandwidth bandwidth in sdpMediaDescription.Bandwidths)
                {
                    // The type is upper-cased first, so any casing of TIAS matches.
                    if (bandwidth.BandwidthType.ToUpper() == "TIAS" && bandwidth.Value > 0)
                    {
                        RemoteBandwidth = (int)(bandwidth.Value / 1024);
                        break;
                    }
                }

                foreach (TIOutput input in Inputs)
                {
                    input.ProcessSdpMediaDescriptionFromOutput(sdpMediaDescription, isOffer, isLocalDescription);
                }

                foreach (TIInput output in Outputs)
                {
                    output.ProcessSdpMediaDescriptionFromInput(sdpMediaDescription, isOffer, isLocalDescription);
                }
            }

            // per stream processing

            foreach (VALMEBEX.IceLink.Sdp.Rtp.MapAttribute rtpMapAttribute in sdpMediaDescription.GetRtpMapAttributes())
            {
                // Local answers drop feedback and FEC formats the remote offer did not support,
                // and local offers drop what local policy has switched off; remote descriptions
                // only set the support flags.
                if (isLocalDescription)
                {
                    if (!isOffer)
                    {
                        // nack pli stays in an answer only when the remote side supports PLI and
                        // NACK is enabled here.
                        if (!(_RemoteSupportsPli && NackEnabled))
                        {
                            VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute nackPli = rtpMapAttribute.GetRelatedNackPliFeedbackAttribute();
                            if (nackPli != null)
                            {
                                rtpMapAttribute.RemoveRelatedRtcpFeedbackAttribute(nackPli);
                            }
                        }

                        if (!_RemoteSupportsFir)
                        {
                            VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute ccmFir = rtpMapAttribute.GetRelatedCcmFirFeedbackAttribute();
                            if (ccmFir != null)
                            {
                                rtpMapAttribute.RemoveRelatedRtcpFeedbackAttribute(ccmFir);
                            }
                        }

                        // FEC rtpmap lines stay in an answer only when the remote side offered FEC
                        // and RED/FEC is enabled here.
                        if (!(_RemoteSupportsFec && RedFecEnabled))
                        {
                            if (FormatIsFec(rtpMapAttribute.FormatName))
                            {
                                sdpMediaDescription.RemoveMediaAttribute(rtpMapAttribute);
                            }
                        }

                        // REMB feedback stays on a payload type only when the remote side asked
                        // for REMB on that same number and REMB is enabled.
                        if (!(_RemoteSupportedRembPayloadTypes.ContainsKey(rtpMapAttribute.PayloadType) && RembEnabled))
                        {
                            VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute remb = rtpMapAttribute.GetRelatedRembFeedbackAttribute();
                            if (remb != null)
                            {
                                rtpMapAttribute.RemoveRelatedRtcpFeedbackAttribute(remb);
                            }
                        }
                    }
                    else
                    {
                        if (!NackEnabled)
                        {
                            VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute nackPli = rtpMapAttribute.GetRelatedNackPliFeedbackAttribute();
                            if (nackPli != null)
                            {
                                rtpMapAttribute.RemoveRelatedRtcpFeedbackAttribute(nackPli);
                            }
                        }

                        if (!RedFecEnabled)
                        {
                            if (FormatIsFec(rtpMapAttribute.FormatName))
                            {
                                sdpMediaDescription.RemoveMediaAttribute(rtpMapAttribute);
                            }
                        }
                    }
                }
                else
                {
                    // These flags are only ever set to true here, so support seen in any remote
                    // description stays recorded.
                    if (rtpMapAttribute.GetRelatedNackPliFeedbackAttribute() != null)
                    {
                        _RemoteSupportsPli = true;
                    }

                    if (rtpMapAttribute.GetRelatedCcmFirFeedbackAttribute() != null)
                    {
                        _RemoteSupportsFir = true;
                    }

                    if (FormatIsFec(rtpMapAttribute.FormatName))
                    {
                        _RemoteSupportsFec = true;
                    }

                    // The key check keeps a repeated payload type from throwing on Dictionary.Add.
                    if (!_RemoteSupportedRembPayloadTypes.ContainsKey(rtpMapAttribute.PayloadType) && (rtpMapAttribute.GetRelatedRembFeedbackAttribute() != null))
                    {
                        _RemoteSupportedRembPayloadTypes.Add(rtpMapAttribute.PayloadType, 0);
                    }
                }
            }

            // Audio always ends with NACK and RED/FEC off; video enables them from policy when
            // making a local offer, and otherwise only when the remote side also supports them.
            if (Type == StreamType.Audio)
            {
                NackEnabled = false;
                RedFecEnabled = false;
            }
            else if (Type == StreamType.Video)
            {
                if (isLocalDescription && isOffer)
                {
                    NackEnabled = (NackPolicy == NackPolicy.Negotiated);
                    RedFecEnabled = (RedFecPolicy == RedFecPolicy.Negotiated);
                }
                else
                {
                    // Remote nack pli support decides NACK, since PLI arrives through the same
                    // nack feedback family.
                    if (_RemoteSupportsPli && NackPolicy == NackPolicy.Negotiated)
                    {
                        NackEnabled = true;
                    }
                    else
                    {
                        NackEnabled = false;
                    }

                    if (_RemoteSupportsFec && RedFecPolicy == RedFecPolicy.Negotiated)
                    {
                        RedFecEnabled = true;
                    }
                    else
                    {
                        RedFecEnabled = false;
                    }
                }
            }

            // SSRCs are recorded in the RTP parameters only on a first negotiation, as local or
            // remote sources depending on which description this is.
            if (!isRenegotiation)
            {
                foreach (VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute ssrcAttribute in sdpMediaDescription.GetSsrcAttributes())
                {
                    if (isLocalDescription)
                    {
                        RtpParameters.AddLocalSynchronizationSource(ssrcAttribute.SynchronizationSource);
                    }
                    else
                    {
                        RtpParameters.AddRemoteSynchronizationSource(ssrcAttribute.SynchronizationSource);
                    }

                    if (currentDirection == StreamDirection.ReceiveOnly || currentDirection == StreamDirection.ReceiveOnly)
                    {
                        sdpMediaDescription.RemoveMediaAttribute(ssrcAttribute);
                    }
                }
            }

            // apply direction

            StreamDirection direction;
            // A local offer applies the wished-for LocalDirection; all other cases use the
            // negotiated Direction.
            if (isOffer && isLocalDescription)
            {
                direction = LocalDirection;
            }
            else
            {
                direction = Direction;
            }

            // Negotiated formats are only set on a first negotiation, so PreferredFormat keeps its
            // earlier value during renegotiation.
            if (!isRenegotiation)
            {
                SetNegotiatedFormats(sdpMediaDescription);
            }

            // Receive directions get OutputFormat, send directions get InputFormat, and Inactive
            // clears both; any other value, such as Unset, gets InputFormat only.
            if (direction == StreamDirection.ReceiveOnly)
            {
                InputFormat = null;
                OutputFormat = PreferredFormat;
            }
            else if (direction == StreamDirection.SendOnly)
            {
                InputFormat = PreferredFormat;
                OutputFormat = null;
            }
            else if (direction == StreamDirection.SendReceive)
            {
                InputFormat = PreferredFormat;
                OutputFormat = PreferredFormat;
            }
            else if (direction == StreamDirection.Inactive)
            {
                InputFormat = null;
                OutputFormat = null;
            }
            else
            {
                InputFormat = PreferredFormat;
                OutputFormat = null;
            }

            // err is null at this point because a base error already returned above.
            return err;
        }

        private bool ValidateSsrcAttribute(VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute attribute, bool isLocalDescription)
        {
            // A local CNAME without a value takes the canonical name, and one with a different
            // value fails before its SSRC is recorded; any other local ssrc attribute records its
            // SSRC.
            if (isLocalDescription)
            {
                if (attribute.Name == Sdp.Rtp.SsrcAttributeName.CName)
                {
                    if (attribute.Value == null)
                    {
                        attribute.Value = RtpParameters.CanonicalName;
                    }
                    else if (attribute.Value != RtpParameters.CanonicalName)
                    {
                        _log.Error("Canonical name of a stream must match RTP parameters.");
                        return false;
                    }
                }

                RtpParameters.AddLocalSynchronizationSource(attribute.SynchronizationSource);
            }
            else if (attribute.Name == Sdp.Rtp.SsrcAttributeName.CName)
            {
                // For remote descriptions only CNAME lines record an SSRC, and the check never
                // fails.
                RtpParameters.AddRemoteSynchronizationSource(attribute.SynchronizationSource);
            }

            return true;
        }

        private bool ValidateMapAttribute(TFormat mapAttributeFormat, bool isLocalDescription)
        {
            // A null format fails. An exact match in the payload-type registry, with the same
            // number and an equivalent format, passes straight away.
            if (mapAttributeFormat != null)
            {
                int payloadType = mapAttributeFormat.RegisteredPayloadType;
                TFormat registeredFormat = GetRegisteredFormat(payloadType);
                if ((registeredFormat != null) && registeredFormat.IsEquivalent(mapAttributeFormat) && registeredFormat.RegisteredPayloadType == payloadType)
                {
                    return true;
                }
                else
                {
                    // Otherwise an equivalent local format passes: a local description moves that
                    // format to the description's payload type, and a remote one adds the local
                    // format object to the remote registry. With no local formats yet, everything
                    // passes. Example: a format offered at 96 and answered at 100 finds no
                    // registry entry at 100 but passes through its local equivalent.
                    if (_LocalFormatRegistry.Count > 0)
                    {
                        TFormat equivalent = _LocalFormatRegistry.GetEquivalent(mapAttributeFormat);
                        if (equivalent != null)
                        {
                            if (isLocalDescription)
                            {
                                // a local description was received within an incoming sdp
                                equivalent.RegisteredPayloadType = mapAttributeFormat.RegisteredPayloadType;
                            }
                            else
                            {
                                // a remote description was received within an incoming sdp
                                _RemoteFormatRegistry.Add(equivalent);
                            }

                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            else
            {
                return false;
            }
        }

        private void SetNegotiatedFormats(VALMEBEX.IceLink.Sdp.MediaDescription mediaDescription)
        {
            // An empty payload list sets nothing, so PreferredFormat keeps its earlier value.
            string formatDescription = mediaDescription.Media.FormatDescription;
			if (!string.IsNullOrEmpty(formatDescription))
            {
                int[] payloadTypes = VALMEBEX.IceLink.Sdp.Rtp.Media.GetPayloadTypes(formatDescription);
                if (payloadTypes != null)
                {
                    // Only formats both sides know are eligible; the objects come from the remote
                    // registry.
                    TFormatCollection allFormats = ObtainLocalRemoteFormatsUnion();

                    // Walking the m= list in its order means the description's preference order
                    // decides the order of NegotiatedFormats.
                    foreach (int payloadType in payloadTypes)
                    {
                        TFormat registeredFormat = GetRegisteredFormat(payloadType);
                        if (registeredFormat != null)
                        {
                            TFormat negotiatedFormat = allFormats.GetEquivalent(registeredFormat);
                            if (negotiatedFormat != null)
                            {
                                // Only the first format seen for a payload type is stored;
                                // NegotiatedFormats below still receives every match.
                                if (!RtpParameters.PayloadTypeRegistry.ContainsKey(payloadType))
                                {
                                    RtpParameters.PayloadTypeRegistry.Add(payloadType, negotiatedFormat);
                                }

                                RtpParameters.NegotiatedFormats.Add(negotiatedFormat);
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region JSON

        /// <summary>
        /// Gets the pipeline in JSON format with the given input as the root node.
        /// </summary>
        public string PipelineJsonFromInput
        {
            get
            {
                // The JSON is built by hand; each child is serialized from its own point of view
                // so it does not walk back into this stream and loop.
                return "{ " + PipelineJsonBase + ", " + PipelineJsonInputs + " }";
            }
        }

        /// <summary>
        /// Gets the pipeline in JSON format with the given output as the root node.
        /// </summary>
        public string PipelineJsonFromOutput
        {
            get
            {
                // Same as PipelineJsonFromInput, but lists the consumer side instead of the
                // producer side.
                return "{ " + PipelineJsonBase + ", " + PipelineJsonOutputs + " }";
            }
        }

        /// <summary>
        /// Gets the pipeline in JSON format with the stream as the root node.
        /// </summary>
        public string PipelineJson
        {
            get
            {
                // Example shape: { "id": ..., "label": ..., "tag": ..., "disabled": false,
                // "inputFormat": null, "outputFormat": "...", "inputs": [...], "outputs": [...] }.
                return "{ " + PipelineJsonBase + ", " + PipelineJsonInputs + ", " + PipelineJsonOutputs + " }";
            }
        }

        private string PipelineJsonBase
        {
            get
            {
                // Shared fields of every pipeline view, in a fixed order.
                return PipelineJsonId + ", " + PipelineJsonLabel + ", " + PipelineJsonTag + ", " + PipelineJsonDisabled + ", " + PipelineJsonInput + ", " + PipelineJsonOutput;
            }
        }

        private string PipelineJsonId
        {
            get
            {
                // String values go through JsonSerializer.SerializeString rather than being quoted
                // by hand.
                return "\"id\": " + JsonSerializer.SerializeString(Id);
            }
        }

        private string PipelineJsonLabel
        {
            get
            {
                return "\"label\": " + JsonSerializer.SerializeString(Label);
            }
        }

        private string PipelineJsonTag
        {
            get
            {
                return "\"tag\": " + JsonSerializer.SerializeString(Tag);
            }
        }

        private string PipelineJsonInput
        {
            get
            {
                // A missing format is written as the JSON literal null instead of a quoted string.
                return "\"inputFormat\": " + (InputFormat == null ? "null" : JsonSerializer.SerializeString(InputFormat.ToString()));
            }
        }

        private string PipelineJsonOutput
        {
            get
            {
                return "\"outputFormat\": " + (OutputFormat == null ? "null" : JsonSerializer.SerializeString(OutputFormat.ToString()));
            }
        }

        private string PipelineJsonDisabled
        {
            get
            {
                return "\"disabled\": " + (Disabled ? "true" : "false");
            }
        }

        private string PipelineJsonInputs
        {
            get
            {
                List<string> jsonInputs = new List<string>();
                foreach (TIOutput input in Inputs)
                {
                    jsonInputs.Add(input.PipelineJsonFromOutput);
                }
                // No producers gives "inputs": [].
                return "\"inputs\": [" + string.Join(", ", jsonInputs.ToArray()) + "]";
            }
        }

        private string PipelineJsonOutputs
        {
            get
            {
                List<string> jsonOutputs = new List<string>();
                foreach (TIInput output in Outputs)
                {
                    jsonOutputs.Add(output.PipelineJsonFromInput);
                }
                // No consumers gives "outputs": [].
                return "\"outputs\": [" + string.Join(", ", jsonOutputs.ToArray()) + "]";
            }
        }

        #endregion

        #region Mute

        /// <summary>
        /// Gets or sets whether or not this object is muted.
        /// </summary>
        /// <value>
        /// Whether or not this object is muted.
        /// </value>
        public override bool Muted
        {
            get
            {        
                // Mute state is not stored here: the stream reports muted if any producer does,
                // and reports not muted when it has no producers.
                return ProcessGetMuteFromStream();
            }
            set
            {
                // Setting mute goes to every producer; with none attached the value is lost.
                ProcessSetMuteFromStream(value);
            }
        }

        /// <summary>
        /// Gets the remote max bitrate
        /// </summary>
        public override int MaxInputBitrate
        {
            get
            {
                // The value is recomputed at most once per 1000 units of Scheduler.GetCurrentTime;
                // reads in between return the cached value.
                long currentTime = Scheduler.GetCurrentTime();
                if (_LastBitrateSet < 0 || (currentTime - 1000 > _LastBitrateChange))
                {
                    _LastBitrateChange = currentTime;

                    int rtpEstimate = (RtpTransport == null ? -1 : (int)(RtpTransport.EstimatedUpstreamBitrate / 1024));
                    // The transport estimate is divided by 1024; with no estimate the remote TIAS
                    // value is used, with no remote value the estimate is used, and with both the
                    // lower wins. Example: an estimate of 819200 gives 800, and with
                    // RemoteBandwidth 500 the result is 500.
                    _LastBitrateSet = (rtpEstimate < 0 ? RemoteBandwidth : (RemoteBandwidth < 0 ? rtpEstimate : MathAssistant.Min(rtpEstimate, RemoteBandwidth)));
                }

                return _LastBitrateSet;
            }
        }

        /// <summary>
        /// Gets the lowest max input bitrate of the outputs.
        /// </summary>
        public virtual int MaxOutputBitrate
        {
            get
            {
                // Returns the lowest non-negative limit among consumers, with -1 meaning no limit.
                // Example: consumers reporting -1, 300, 200 give 200; with no consumers the result
                // is -1.
                int maxBitrate = -1;

                foreach (TIInput output in Outputs)
                {
                    if (maxBitrate < 0)
                    {
                        maxBitrate = output.MaxInputBitrate;
                    }
                    else if (output.MaxInputBitrate >= 0)
                    {
                        maxBitrate = MathAssistant.Min(output.MaxInputBitrate, maxBitrate);
                    }
                }

                return maxBitrate;
            }
        }

        /// <summary>
        /// Sets whether or not the stream is muted.
        /// </summary>
        /// <param name="mute">If set to <c>true</c> then mute.</param>
        public void ProcessSetMuteFromStream(bool mute)
        {
            foreach (TIOutput output in Inputs)
            {
                output.ProcessSetMuteFromStream(mute);
            }
        }

        /// <summary>
        /// Gets whether or not the stream is muted.
        /// </summary>
        /// <returns>Whether or not the stream is muted.</returns>
        public bool ProcessGetMuteFromStream()
        {
            foreach (TIOutput output in Inputs)
            {
                if (output.ProcessGetMuteFromStream())
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Increments the FIR sequence number.
        /// </summary>
        public void IncrementFirSequenceNumber()
        {
            // Wraps from 255 to 0, keeping the value within one byte.
            _FirSequenceNumber = ((_FirSequenceNumber + 1) % 256);
        }

        /// <summary>
        /// Gets the FIR sequence number.
        /// </summary>
        public int GetFirSequenceNumber()
        {
            // Reading does not advance the number, so FIRs created by FilterOutboundControlFrames
            // repeat it until IncrementFirSequenceNumber is called.
            return _FirSequenceNumber;
        }

        #region Stats

        internal MediaStreamStats GetStats()
        {
            // Each call builds a new snapshot stamped with the current UTC time.
            MediaStreamStats stats = new MediaStreamStats()
            {
                Id = Id,
                Timestamp = DateTime.UtcNow,
                Direction = Direction,
                Type = Type
            };
            VALMEBEX.IceLink.Rtp.Transport<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> transport = RtpTransport;
            if (transport != null)
            {
                // Sender statistics are filled only when the direction includes sending; track
                // details come from the single producer read through Input.
                if (Direction == StreamDirection.SendReceive || Direction == StreamDirection.SendOnly)
                {
                    stats.Sender = transport.GetSenderStats();
                    TIOutput input = Input;
                    if (input != null)
                    {
                        MediaTrackStats trackStats = new MediaTrackStats()
                        {
                            Id = input.Id,
                            Timestamp = DateTime.UtcNow,
                            SynchronizationSources = transport.LocalSynchronizationSources
                        };
                        input.ProcessStatsFromOutput(trackStats);
                        stats.Sender.Track = trackStats;
                    }
                }
                // Receiver track fields start at zero and false, then the single consumer fills in
                // what it knows.
                if (Direction == StreamDirection.SendReceive || Direction == StreamDirection.ReceiveOnly)
                {
                    stats.Receiver = transport.GetReceiverStats();
                    TIInput output = Output;
                    if (output != null)
                    {
                        MediaTrackStats trackStats = new MediaTrackStats()
                        {
                            Id = output.Id,
                            Timestamp = DateTime.UtcNow,
                            SynchronizationSources = transport.RemoteSynchronizationSources,
                            Detached = false,
                            Stopped = false,
                            FrameWidth = 0,
                            FrameHeight = 0,
                            FrameRate = 0,
                            FramesSent = 0,
                            FramesReceived = 0,
                            FramesDropped = 0,
                            FramesCorrupted = 0,
                            FramesDecoded = 0
                        };
                        output.ProcessStatsFromInput(trackStats);
                        stats.Receiver.Track = trackStats;
                    }
                }
            }
            // Transport statistics come from the RTP core transport; RTCP statistics are added
            // only when a distinct RTCP transport exists.
            CoreTransport coreTransportRtp = CoreTransportRtp;
            if (coreTransportRtp != null)
            {
                stats.Transport = coreTransportRtp.GetStats();
                CoreTransport coreTransportRtcp = CoreTransportRtcp;
                if (coreTransportRtcp != null && coreTransportRtcp != coreTransportRtp)
                {
                    stats.Transport.RtcpTransport = coreTransportRtcp.GetStats();
                }
            }
            return stats;
        }

        /// <summary>
        /// Processes the stats from input.
        /// </summary>
        /// <param name="stats"></param>
        public void ProcessStatsFromInput(MediaTrackStats stats)
        {
        }

        /// <summary>
        /// Processes the stats from output.
        /// </summary>
        /// <param name="stats"></param>
        public void ProcessStatsFromOutput(MediaTrackStats stats)
        {
        }

        #endregion

        #region Rtp Header Registry

        private bool UpdateRtpHeaderExtensionRegistry(VALMEBEX.IceLink.Sdp.Message sdpMessage, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, bool isLocalDescription, bool isOffer, bool isRenegotiation, StreamDirection streamDirection)
        {
            // A local renegotiation offer first recomputes the absolute-sender-time direction from
            // the policy, the current local extension direction (Unset counts as both) and the
            // pending stream direction. Example: policy Negotiated, local Unset, pending SendOnly
            // gives SendOnly.
            if (isRenegotiation && isOffer && isLocalDescription)
            {
                bool canSend = (AbsoluteSenderTimeLocalDirection == StreamDirection.SendOnly || AbsoluteSenderTimeLocalDirection == StreamDirection.SendReceive || AbsoluteSenderTimeLocalDirection == StreamDirection.Unset);
                bool canRecv = (AbsoluteSenderTimeLocalDirection == StreamDirection.ReceiveOnly || AbsoluteSenderTimeLocalDirection == StreamDirection.SendReceive || AbsoluteSenderTimeLocalDirection == StreamDirection.Unset);

                bool sendEnabled = (AbsoluteSenderTimePolicy == MediaHeaderExtensionPolicy.Negotiated) && canSend && !(PendingLocalDirection == StreamDirection.ReceiveOnly);
                bool receiveEnabled = (AbsoluteSenderTimePolicy == MediaHeaderExtensionPolicy.Negotiated) && canRecv && !(PendingLocalDirection == StreamDirection.SendOnly);

                StreamDirection hdrExtDir = ConvertToHeaderExtensionDirection(sendEnabled, receiveEnabled);
                if (hdrExtDir != StreamDirection.Unset)
                {
                    RtpHeaderExtensionRegistry.Update(
                        HeaderExtensionType.AbsSendTime,
                        hdrExtDir,
                        "http://www.webrtc.org/experiments/rtp-hdrext/abs-send-time"
                    );
                }
            }

            // Session-level extmap lines take priority; media-level ones are used only when the
            // session has none.
            VALMEBEX.IceLink.Sdp.Attribute[] extMapAttributes = sdpMessage.GetSessionLevelRtpExtMapAttributes();
            if (extMapAttributes == null || extMapAttributes.Length == 0)
                extMapAttributes = sdpMediaDescription.GetRtpExtMapAttributes();

            // With no extmap lines at all, the registry is cleared, that side's
            // absolute-sender-time direction becomes Inactive, and false is returned.
            if (extMapAttributes == null || extMapAttributes.Length == 0)
            {
                if (RtpHeaderExtensionRegistry != null)
                    RtpHeaderExtensionRegistry.Clear();

                if (isLocalDescription)
                    AbsoluteSenderTimeLocalDirection = StreamDirection.Inactive;
                else
                    AbsoluteSenderTimeRemoteDirection = StreamDirection.Inactive;

                return false;
            }

            List<HeaderExtensionRegistryElement> elements = new List<HeaderExtensionRegistryElement>();
            bool foundAbsSendTime = false;
            foreach (VALMEBEX.IceLink.Sdp.Attribute extMapAttribute in extMapAttributes)
            {
                // Each extmap attribute is cast to ExtMapAttribute, so any other attribute type
                // here would throw InvalidCastException.
                HeaderExtensionRegistryElement element = HeaderExtensionRegistryElement.GetElementFromAttribute((VALMEBEX.IceLink.Sdp.Rtp.ExtMapAttribute)extMapAttribute);

                // remote entries without a direction follow the stream direction
                if (!isLocalDescription && element != null && element.Direction == StreamDirection.Unset)
                    element.Direction = streamDirection;

                // Local descriptions keep every parsed extension; remote ones keep only absolute
                // sender time, with its direction replaced by the intersected direction, and drop
                // it when that is Inactive or Unset.
                if (isLocalDescription && element != null)
                {
                    elements.Add(element);
                }
                else if (element != null && element.Type == HeaderExtensionType.AbsSendTime)
                {
                    foundAbsSendTime = true;
                    AbsoluteSenderTimeRemoteDirection = element.Direction;

                    if (AbsoluteSenderTimeDirection != StreamDirection.Inactive && AbsoluteSenderTimeDirection != StreamDirection.Unset)
                    {
                        element.Direction = AbsoluteSenderTimeDirection;
                        elements.Add(element);
                    }
                }
            }

            // A remote description that lists extensions but not absolute sender time marks the
            // remote direction Inactive.
            if (!isLocalDescription && !foundAbsSendTime)
                AbsoluteSenderTimeRemoteDirection = StreamDirection.Inactive;

            // The registry is filled with the elements collected above, and true tells the caller
            // that extmap lines were present.
            RtpHeaderExtensionRegistry.Populate(elements.ToArray());
            return true;
        }

        private VALMEBEX.IceLink.Rtp.HeaderExtensionRegistry CreateRtpHeaderRegistry() {
            // Example: policy Negotiated, local extension direction Unset and LocalDirection
            // SendReceive register the extension as SendReceive; a Disabled policy leaves the
            // registry empty.
            HeaderExtensionRegistry registry = new HeaderExtensionRegistry();

            bool sendEnabled = false;
            bool receiveEnabled = false;

            if (AbsoluteSenderTimePolicy == MediaHeaderExtensionPolicy.Negotiated)
            {
                bool canRecv = (AbsoluteSenderTimeLocalDirection == StreamDirection.ReceiveOnly || AbsoluteSenderTimeLocalDirection == StreamDirection.SendReceive || AbsoluteSenderTimeLocalDirection == StreamDirection.Unset);

                sendEnabled = (AbsoluteSenderTimeLocalDirection == StreamDirection.SendOnly || AbsoluteSenderTimeLocalDirection == StreamDirection.SendReceive || AbsoluteSenderTimeLocalDirection == StreamDirection.Unset)
                                    && (!(LocalDirection == StreamDirection.ReceiveOnly));

                receiveEnabled = (canRecv && !(LocalDirection == StreamDirection.SendOnly));
            }
            StreamDirection hdrExtDir = ConvertToHeaderExtensionDirection(sendEnabled, receiveEnabled);
            // An Inactive result registers nothing, so no extmap line is written for it.
            if (hdrExtDir != StreamDirection.Inactive)
            {
                registry.Register(
                    HeaderExtensionType.AbsSendTime,
                    hdrExtDir,
                    "http://www.webrtc.org/experiments/rtp-hdrext/abs-send-time"
                );
            }
            return registry;
        }

        /// <summary>
        /// Gets the RTP header registry for this stream.
        /// </summary>
        internal HeaderExtensionRegistry RtpHeaderExtensionRegistry
        {
            get
            {
                // Created on first use, so a policy or direction change after that takes effect
                // only through UpdateRtpHeaderExtensionRegistry.
                if (_RtpHeaderExtensionRegistry == null)
                {
                    _RtpHeaderExtensionRegistry = CreateRtpHeaderRegistry();
                }

                return _RtpHeaderExtensionRegistry;
            }
        }

        /// <summary>
        /// Gets or sets the AbsoluteSenderTime policy
        /// </summary>
        internal MediaHeaderExtensionPolicy AbsoluteSenderTimePolicy
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the local direction of the AbsoluteSenderTime extension.
        /// </summary>
        public StreamDirection AbsoluteSenderTimeLocalDirection
        {
            get { return _AbsoluteSenderTimeLocalDirection; }
            internal set { _AbsoluteSenderTimeLocalDirection = value; }
        }

        /// <summary>
        /// Gets or sets the remote direction of the AbsoluteSenderTime extension.
        /// </summary>
        public StreamDirection AbsoluteSenderTimeRemoteDirection
        {
            get { return _AbsoluteSenderTimeRemoteDirection; }
            internal set { _AbsoluteSenderTimeRemoteDirection = value; }
        }

        /// <summary>
        /// Gets the intersected direction of the AbsoluteSenderTime extension.
        /// </summary>
        public StreamDirection AbsoluteSenderTimeDirection
        {
            get {

                // Intersects the two sides: a disabled policy or a remote Inactive gives Inactive,
                // and a remote Unset defers to the local value.
                if (AbsoluteSenderTimePolicy == MediaHeaderExtensionPolicy.Disabled)
                    return StreamDirection.Inactive;

                if (AbsoluteSenderTimeRemoteDirection == StreamDirection.Unset)
                    return AbsoluteSenderTimeLocalDirection;

                if (AbsoluteSenderTimeRemoteDirection == StreamDirection.Inactive)
                    return StreamDirection.Inactive;

                // A remote SendReceive accepts whatever the local side wants, and SendReceive when
                // the local side is Unset.
                if (AbsoluteSenderTimeRemoteDirection == StreamDirection.SendReceive)
                {
                    if (AbsoluteSenderTimeLocalDirection != StreamDirection.Unset)
                        return AbsoluteSenderTimeLocalDirection;

                    return StreamDirection.SendReceive;
                }

                // A remote sender means this side can only receive; local SendOnly or Inactive
                // gives Inactive.
                if (AbsoluteSenderTimeRemoteDirection == StreamDirection.SendOnly)
                {
                    if (AbsoluteSenderTimeLocalDirection == StreamDirection.Unset || AbsoluteSenderTimeLocalDirection == StreamDirection.ReceiveOnly || AbsoluteSenderTimeLocalDirection == StreamDirection.SendReceive)
                        return StreamDirection.ReceiveOnly;

                    return StreamDirection.Inactive;
                }

                // A remote receiver means this side can only send. Example: remote ReceiveOnly
                // with local SendReceive gives SendOnly.
                if (AbsoluteSenderTimeRemoteDirection == StreamDirection.ReceiveOnly)
                {
                    if (AbsoluteSenderTimeLocalDirection == StreamDirection.Unset || AbsoluteSenderTimeLocalDirection == StreamDirection.SendOnly || AbsoluteSenderTimeLocalDirection == StreamDirection.SendReceive)
                        return StreamDirection.SendOnly;

                    return StreamDirection.Inactive;
                }

                // Reached only for a remote value not handled above.
                throw new Exception("Invalid case encountered while trying to identify AbsoluteSenderTimeDirection.");
            }
            
        }

        private StreamDirection ConvertToHeaderExtensionDirection(bool send, bool receive)
        {
            // Maps the two flags to a direction; both false gives Inactive.
            if (send && receive)
                return StreamDirection.SendReceive;

            if (send)
                return StreamDirection.SendOnly;

            if (receive)
                return StreamDirection.ReceiveOnly;

            return StreamDirection.Inactive;
        }

        private VALMEBEX.IceLink.Sdp.Attribute[] ObtainRtpExtMapAttributes(bool isOffer, bool isRenegotiation)
        {
            // Each registered extension is written with a direction narrowed to the stream
            // direction: LocalDirection for offers, the pending direction for renegotiation
            // offers, and Direction for answers.
            HeaderExtensionRegistryElement[] entries = RtpHeaderExtensionRegistry.ObtainRegisteredEntries();
            List<VALMEBEX.IceLink.Sdp.Attribute> attributes = new List<VALMEBEX.IceLink.Sdp.Attribute>();
            foreach (HeaderExtensionRegistryElement entry in entries)
            {
                VALMEBEX.IceLink.Sdp.Attribute mapAttribute = null;
                // direction is based on local stream direction for offer
                // direction is based on focused stream direction otherwise (we follow caller's lead)

                StreamDirection streamDirection = (isOffer ? LocalDirection : Direction);
                StreamDirection entryDirection = entry.Direction;

                if (isOffer && isRenegotiation)
                    streamDirection = PendingLocalDirection;

                // When the two directions match, the extmap is written without a direction.
                if (streamDirection == entryDirection)
                {
                    mapAttribute = new VALMEBEX.IceLink.Sdp.Rtp.ExtMapAttribute(entry.Id, entry.Uri);
                }
                else
                {
                    // A receive-only stream turns SendReceive entries into ReceiveOnly and omits
                    // send-only ones; send-only streams do the mirror image, and other stream
                    // directions write the entry's own direction. Example: stream SendOnly with
                    // entry SendReceive writes the extmap as sendonly.
                    if (streamDirection == StreamDirection.ReceiveOnly)
                    {
                        if (entryDirection == StreamDirection.SendReceive)
                            entryDirection = streamDirection;
                        else if (entryDirection == StreamDirection.SendOnly)
                            entryDirection = StreamDirection.Unset;
                    }
                    else if (streamDirection == StreamDirection.SendOnly)
                    {
                        if (entryDirection == StreamDirection.SendReceive)
                            entryDirection = streamDirection;
                        else if (entryDirection == StreamDirection.ReceiveOnly)
                            entryDirection = StreamDirection.Unset;                    
                    }

                    if (entryDirection != StreamDirection.Unset)
                        mapAttribute = new VALMEBEX.IceLink.Sdp.Rtp.ExtMapAttribute(entry.Id, entry.Uri, entryDirection);
                }

                if (mapAttribute != null)
                    attributes.Add(mapAttribute);
            }

            return attributes.ToArray();
        }

        #endregion Rtp Header Registry

        /// <summary>
        /// Destroys the stream, detaching it from its transport, inputs and outputs.
        /// </summary>
        /// <returns>Whether or not the stream was destroyed.</returns>
        public bool Destroy()
        {
            // Unhooks the direction and transport control-frame handlers, then destroys both
            // collections; the transport reference itself is kept.
            OnDirectionChange -= SetRtpTransportDirection;

            if (_RtpTransport != null)
            {
                _RtpTransport.OnSendControlFrames -= OnProcessControlFrames;
            }

            _Outputs.Destroy();
            _Inputs.Destroy();
            // Returns true on every call, including repeated ones.
            return true;
        }
    }
}
