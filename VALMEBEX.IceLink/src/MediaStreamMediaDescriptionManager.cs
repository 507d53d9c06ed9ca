/*
 * Keeps the negotiation state for one RTP media line. It writes local SDP media descriptions from
 * the stream's requirements, and it reads local or remote descriptions back into flags,
 * directions, SSRC lists and RTP stream ID lists. CreateSdpMediaDescription takes what the base
 * class returns and adds rtcp-mux, rtcp, direction, rtpmap (with feedback and fmtp), bandwidth and
 * extmap attributes. ProcessSdpMediaDescription records mute state, direction, multiplexing and
 * header-extension directions. It then writes encodings into a local description or collects
 * SSRCs, IDs and bandwidth from a remote one, and finally derives the enabled feedback flags.
 * Order matters: remote-support flags learned from a remote offer are what prune feedback from the
 * local answer processed after it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Logic for managing <see cref="MediaStream{TSendFormat, TReceiveFormat}" />
    /// media description state.
    /// </summary>
    /// <typeparam name="TFormat">The media format.</typeparam>
    internal class MediaStreamMediaDescriptionManager<TFormat> : MediaDescriptionManager
        where TFormat : MediaFormat<TFormat>
    {
        #region Fields

        /// <summary>
        /// Static, so there is one per closed generic type; it is requested with the open generic
        /// type definition as its key. It logs the direction-change debug note and the
        /// discarded-receive-encoding warning.
        /// </summary>
        private static ILog _log = Log.GetLogger(typeof(MediaStreamMediaDescriptionManager<>));
        /// <summary>
        /// Created once in the constructor. It applies the final adjustment to every created
        /// description and decides mute state while processing.
        /// </summary>
        private readonly MediaStreamMediaDescriptionManagerUtility _MediaStreamMediaDescriptionManagerUtility;
        /// <summary>
        /// Used as a set of remote payload types whose rtpmap carried a REMB feedback attribute.
        /// The int value is written as 0 and never read. The key is checked per payload type when a
        /// local answer is pruned, and the count drives RembEnabled.
        /// </summary>
        private Dictionary<int, int> _RemoteSupportedRembPayloadTypes = new Dictionary<int, int>();
        /// <summary>
        /// Overwritten from the requirements on every create or process call. It starts Disabled,
        /// so RembEnabled is false before either has run.
        /// </summary>
        private RembPolicy _RembPolicy = RembPolicy.Disabled;
        /// <summary>
        /// The four header-extension policies are copied from the requirements on every create or
        /// process call. A Disabled policy forces that extension's aggregate direction to Inactive.
        /// </summary>
        private MediaHeaderExtensionPolicy _AbsoluteSenderTimePolicy;
        private MediaHeaderExtensionPolicy _SdesMidPolicy;
        private MediaHeaderExtensionPolicy _SdesRtpStreamIdPolicy;
        private MediaHeaderExtensionPolicy _SdesRepairedRtpStreamIdPolicy;
        /// <summary>
        /// Local SSRCs, rebuilt while processing a local description. The list is cleared, then
        /// filled from RID simulcast encodings and from the CNAME ssrc attributes of the processed
        /// media line.
        /// </summary>
        private List<long> _LocalSynchronizationSources = new List<long>();
        /// <summary>
        /// Remote SSRCs, replaced on each processed remote description; only SSRCs with a CNAME
        /// ssrc attribute are kept.
        /// </summary>
        private List<long> _RemoteSynchronizationSources = new List<long>();
        /// <summary>
        /// The four RID lists mirror the send and receive rid attributes of the last processed
        /// local or remote description. The remote receive list also supplies the IDs given to
        /// local send encodings in an initial answer.
        /// </summary>
        private List<string> _LocalSendRtpStreamIds = new List<string>();
        private List<string> _LocalReceiveRtpStreamIds = new List<string>();
        private List<string> _RemoteSendRtpStreamIds = new List<string>();
        private List<string> _RemoteReceiveRtpStreamIds = new List<string>();
        /// <summary>
        /// Starts true, so a local description created before any remote one has been processed
        /// passes true to GenerateRtpProfile. A processed remote description then replaces it,
        /// based on its transport protocol.
        /// </summary>
        private bool _RemoteSupportsRtcpFeedback = true;
        /// <summary>
        /// Unset means no direction has been recorded yet for that side.
        /// </summary>
        private StreamDirection _LocalDirection = StreamDirection.Unset;
        private StreamDirection _RemoteDirection = StreamDirection.Unset;
        /// <summary>
        /// Local and remote directions for each of the four header extensions. Each pair feeds
        /// CalculateAggregateHeaderDirection. A side whose last processed description lacked the
        /// extension holds Inactive.
        /// </summary>
        private StreamDirection _AbsoluteSenderTimeLocalDirection = StreamDirection.Unset;
        private StreamDirection _AbsoluteSenderTimeRemoteDirection = StreamDirection.Unset;
        private StreamDirection _SdesMidLocalDirection = StreamDirection.Unset;
        private StreamDirection _SdesMidRemoteDirection = StreamDirection.Unset;
        private StreamDirection _SdesRtpStreamIdLocalDirection = StreamDirection.Unset;
        private StreamDirection _SdesRtpStreamIdRemoteDirection = StreamDirection.Unset;
        private StreamDirection _SdesRepairedRtpStreamIdLocalDirection = StreamDirection.Unset;
        private StreamDirection _SdesRepairedRtpStreamIdRemoteDirection = StreamDirection.Unset;
        #endregion

        #region Constructors

        /// <summary>
        /// Constructs <see cref="MediaStreamMediaDescriptionManager{TFormat}" />.
        /// </summary>
        public MediaStreamMediaDescriptionManager()
        {
            _MediaStreamMediaDescriptionManagerUtility = new MediaStreamMediaDescriptionManagerUtility();
            // Only these three feedback flags start enabled; NACK, TMMBR, TMMBN and RED+FEC start
            // false. These starting values hold until ProcessSdpMediaDescription recomputes them
            // for a video stream.
            NackPliEnabled = true;
            CcmFirEnabled = true;
            CcmLrrEnabled = true;
        }
        #endregion

        #region RemoteSupportsNackPli

        /// <summary>
        /// Describes whether or not the remote description supports
        /// negative acknowledgement (NACK) picture loss indication (PLI).
        /// </summary>
        public bool RemoteSupportsNackPli
        {
            // Switched to true only when a remote rtpmap carries a NACK PLI feedback attribute;
            // nothing in this class sets it back to false.
            get;
            private set;
        }
        #endregion

        #region NackEnabled

        /// <summary>
        /// Describes whether or not Nack has been enabled.
        /// </summary>
        public bool NackEnabled
        {
            // Recomputed at the end of every processed description. It is false for audio, taken
            // from the policy alone for a local video offer, and set to policy AND remote support
            // otherwise.
            get;
            private set;
        }
        #endregion

        #region NackPliEnabled

        /// <summary>
        /// Describes whether or not Nack PLI has been enabled.
        /// </summary>
        public bool NackPliEnabled
        {
            // Starts true from the constructor. For video it is recomputed like NackEnabled, but
            // processing an audio stream leaves it at its previous value.
            get;
            private set;
        }
        #endregion

        #region RemoteSupportsNack

        /// <summary>
        /// Switched to true once any remote rtpmap carries a plain NACK feedback attribute. It is
        /// combined with the NACK policy to give NackEnabled and to prune NACK from a local answer.
        /// </summary>
        private bool RemoteSupportsNack
        {
            get;
            set;
        }
        #endregion

        #region RemoteSupportsCcmFir

        /// <summary>
        /// Describes whether or not the remote description supports
        /// codec control message (CCM) full intra request (FIR).
        /// </summary>
        public bool RemoteSupportsCcmFir
        {
            // Like the other remote-support flags, it is only ever switched on, here by a FIR
            // feedback attribute on any remote rtpmap.
            get;
            private set;
        }
        #endregion

        #region CcmFirEnabled

        /// <summary>
        /// Describes whether or not CCM FIR has been enabled.
        /// </summary>
        public bool CcmFirEnabled
        {
            // Starts true. Processing an audio stream does not touch it, so for audio it keeps its
            // last value.
            get;
            private set;
        }
        #endregion

        #region RemoteSupportsCcmLrr

        /// <summary>
        /// Describes whether or not the remote description supports
        /// codec control message (CCM) layer refresh request (LRR).
        /// </summary>
        public bool RemoteSupportsCcmLrr
        {
            // Switched to true by an LRR feedback attribute on any remote rtpmap.
            get;
            private set;
        }
        #endregion

        #region CcmLrrEnabled

        /// <summary>
        /// Describes whether or not CCM LRR has been enabled.
        /// </summary>
        public bool CcmLrrEnabled
        {
            // Starts true and is recomputed only for video streams.
            get;
            private set;
        }
        #endregion

        #region RemoteSupportsCcmTmmbr

        /// <summary>
        /// Describes whether or not the remote description supports
        /// codec control message (CCM) typical maximum media bit rate request (TMMBR).
        /// </summary>
        public bool RemoteSupportsCcmTmmbr
        {
            // Switched to true by a TMMBR feedback attribute on any remote rtpmap.
            get;
            private set;
        }
        #endregion

        #region CcmTmmbrEnabled

        /// <summary>
        /// Describes whether or not CCM TMMBR has been enabled.
        /// </summary>
        public bool CcmTmmbrEnabled
        {
            // Starts false and is recomputed only for video streams.
            get;
            private set;
        }
        #endregion

        #region RemoteSupportsCcmTmmbn

        /// <summary>
        /// Describes whether or not the remote description supports
        /// codec control message (CCM) typical maximum media bit rate notification (TMMBN).
        /// </summary>
        public bool RemoteSupportsCcmTmmbn
        {
            // Switched to true by a TMMBN feedback attribute on any remote rtpmap.
            get;
            private set;
        }
        #endregion

        #region CcmTmmbnEnabled

        /// <summary>
        /// Describes whether or not CCM TMMBN has been enabled.
        /// </summary>
        public bool CcmTmmbnEnabled
        {
            // Starts false and is recomputed only for video streams.
            get;
            private set;
        }
        #endregion

        #region RemoteSupportsRedFec

        /// <summary>
        /// Switched to true when any remote rtpmap names a format that FormatIsFec accepts, that is
        /// RED or ULPFEC.
        /// </summary>
        private bool RemoteSupportsRedFec
        {
            get;
            set;
        }
        #endregion

        #region RedFecEnabled

        /// <summary>
        /// Describes whether or not RED+FEC has been enabled.
        /// </summary>
        public bool RedFecEnabled
        {
            // Forced false for audio. For video it follows the RED+FEC policy, ANDed with
            // RemoteSupportsRedFec unless a local offer is being processed.
            get;
            private set;
        }
        #endregion

        #region LocalMuted

        /// <summary>
        /// Mute state of the last processed local description, as decided by the utility's
        /// CheckIfMuted.
        /// </summary>
        internal bool LocalMuted
        {
            get;
            private set;
        }
        #endregion

        #region RemoteMuted

        /// <summary>
        /// Mute state of the last processed remote description, decided the same way.
        /// </summary>
        internal bool RemoteMuted
        {
            get;
            private set;
        }
        #endregion

        #region RembEnabled

        /// <summary>
        /// Whether or not REMB is enabled.
        /// </summary>
        public bool RembEnabled
        {
            get
            {
                // Both conditions are needed. A Negotiated policy with no remote rtpmap that ever
                // carried REMB gives a count of 0 and so false. Any policy other than Negotiated
                // gives false whatever the remote offered.
                return _RembPolicy == RembPolicy.Negotiated &&
                    _RemoteSupportedRembPayloadTypes.Count > 0;
            }
        }
        #endregion

        #region RemoteBandwidth

        /// <summary>
        /// The remote bandwidth limit, in kilobits per second.
        /// </summary>
        public int RemoteBandwidth
        {
            // Holds 0 before any remote description. Each remote description resets it to -1, then
            // sets it to the first positive TIAS value divided by 1000, if one exists.
            get;
            private set;
        }

        #endregion

        #region LocalSynchronizationSources

        /// <summary>
        /// Gets the local synchronization sources.
        /// </summary>
        /// <returns>The local synchronization sources.</returns>
        public long[] LocalSynchronizationSources
        {
            get { return Utility.ToLongArray(_LocalSynchronizationSources); }
        }
        #endregion

        #region RemoteSynchronizationSources

        /// <summary>
        /// Gets the remote synchronization sources.
        /// </summary>
        /// <returns>The remote synchronization sources.</returns>
        public long[] RemoteSynchronizationSources
        {
            get { return Utility.ToLongArray(_RemoteSynchronizationSources); }
        }
        #endregion

        #region LocalSendRtpStreamIds

        /// <summary>
        /// Gets the local RTP stream IDs for sending.
        /// </summary>
        /// <returns>The local RTP stream IDs for sending.</returns>
        public string[] LocalSendRtpStreamIds
        {
            get { return Utility.ToStringArray(_LocalSendRtpStreamIds); }
        }
        #endregion

        #region RemoteSendRtpStreamIds

        /// <summary>
        /// Gets the remote RTP stream IDs for sending.
        /// </summary>
        /// <returns>The remote RTP stream IDs for sending.</returns>
        public string[] RemoteSendRtpStreamIds
        {
            get { return Utility.ToStringArray(_RemoteSendRtpStreamIds); }
        }
        #endregion

        #region LocalReceiveRtpStreamIds

        /// <summary>
        /// Gets the local RTP stream IDs for receiving.
        /// </summary>
        /// <returns>The local RTP stream IDs for receiving.</returns>
        public string[] LocalReceiveRtpStreamIds
        {
            get { return Utility.ToStringArray(_LocalReceiveRtpStreamIds); }
        }
        #endregion

        #region RemoteReceiveRtpStreamIds

        /// <summary>
        /// Gets the remote RTP stream IDs for receiving.
        /// </summary>
        /// <returns>The remote RTP stream IDs for receiving.</returns>
        public string[] RemoteReceiveRtpStreamIds
        {
            get { return Utility.ToStringArray(_RemoteReceiveRtpStreamIds); }
        }
        #endregion

        #region RemoteDescriptionMediaId

        /// <summary>
        /// Gets the remote description media ID.
        /// </summary>
        /// <value>The remote description media ID.</value>
        public string RemoteDescriptionMediaId
        {
            // Taken from the last mslabel ssrc attribute, then replaced by the first word of any
            // msid ssrc attribute. A remote description with no ssrc attributes at all leaves the
            // earlier value in place.
            get;
            private set;
        }

        #endregion

        #region RemoteDescriptionTrackId

        /// <summary>
        /// Gets the remote description track ID.
        /// </summary>
        /// <value>The remote description track ID.</value>
        public string RemoteDescriptionTrackId
        {
            // Taken from the last label ssrc attribute, then replaced by the second word of any
            // msid ssrc attribute that has one.
            get;
            private set;
        }

        #endregion

        #region RemoteSupportsRtcpFeedback

        /// <summary>
        /// Gets whether or not the remote supports RTCP feedback packets.
        /// Affects the RTP Profile value when generating local SDP.
        /// </summary>
        public bool RemoteSupportsRtcpFeedback
        {
            get { return _RemoteSupportsRtcpFeedback; }
            private set { _RemoteSupportsRtcpFeedback = value; }
        }
        #endregion

        #region MultiplexingSupported

        /// <summary>
        /// Describes whether or not RTP and RTCP packets can be multiplexed over a single port number.
        /// </summary>
        public bool MultiplexingSupported
        {
            // While processing, this is requirement AND (media-level rtcp-mux OR session-level
            // support). When an answer is created, it is ANDed again with the value the processed
            // remote offer left here.
            get;
            private set;
        }

        #endregion

        #region LocalDirection

        /// <summary>
        /// Gets or sets an explicit stream direction assigned on the local description.
        /// Used when generating SDP.
        /// </summary>
        public StreamDirection LocalDirection
        {
            // Assigned from the requirements whenever a description is created. It is overwritten
            // by the effective direction found when a local description is processed.
            get { return _LocalDirection; }
            set { _LocalDirection = value; }
        }
        #endregion

        #region RemoteDirection

        /// <summary>
        /// Gets or sets an explicit stream direction assigned on the remote description.
        /// </summary>
        public StreamDirection RemoteDirection
        {
            // Assigned from each processed remote description's effective direction: media level,
            // then session level, then SendReceive.
            get { return _RemoteDirection; }
            set { _RemoteDirection = value; }
        }
        #endregion

        #region AbsoluteSenderTimeDirection

        /// <summary>
        /// Gets an explicit RTP Header Extension stream direction assigned for the Absolute Sender Time URI.
        /// </summary>
        public StreamDirection AbsoluteSenderTimeDirection
        {
            // Combines the configured policy with both sides' recorded directions. For example, an
            // enabled policy with local SendReceive and remote SendOnly gives ReceiveOnly.
            get { return CalculateAggregateHeaderDirection(_AbsoluteSenderTimePolicy, _AbsoluteSenderTimeLocalDirection, _AbsoluteSenderTimeRemoteDirection); }
        }
        #endregion

        #region AbsoluteSenderTimeLocalDirection

        /// <summary>
        /// Gets an explicit RTP Header Extension stream direction assigned for the Absolute Sender Time URI on the local description.
        /// </summary>
        public StreamDirection AbsoluteSenderTimeLocalDirection
        {
            // Copied from the requirements on every create or process call, then replaced by what
            // a processed local description actually carries for this extension.
            get { return _AbsoluteSenderTimeLocalDirection; }
        }
        #endregion

        #region AbsoluteSenderTimeRemoteDirection

        /// <summary>
        /// Gets an explicit RTP Header Extension stream direction assigned for the Absolute Sender Time URI on the remote description.
        /// </summary>
        public StreamDirection AbsoluteSenderTimeRemoteDirection
        {
            get { return _AbsoluteSenderTimeRemoteDirection; }
        }

        #endregion

        #region SdesMidDirection

        /// <summary>
        /// Gets an explicit RTP Header Extension stream direction assigned for the SDES MID URI.
        /// </summary>
        public StreamDirection SdesMidDirection
        {
            // The same aggregation as the absolute sender time property, applied to the SDES MID
            // extension.
            get { return CalculateAggregateHeaderDirection(_SdesMidPolicy, _SdesMidLocalDirection, _SdesMidRemoteDirection); }
        }

        #endregion

        #region SdesMidLocalDirection

        /// <summary>
        /// Gets an explicit RTP Header Extension stream direction assigned for the SDES MID URI on the local description.
        /// </summary>
        public StreamDirection SdesMidLocalDirection
        {
            get { return _SdesMidLocalDirection; }
        }

        #endregion

        #region SdesMidRemoteDirection

        /// <summary>
        /// Gets an explicit RTP Header Extension stream direction assigned for the SDES MID URI on the remote description.
        /// </summary>
        public StreamDirection SdesMidRemoteDirection
        {
            get { return _SdesMidRemoteDirection; }
        }

        #endregion

        #region SdesRtpStreamIdDirection

        /// <summary>
        /// Gets an explicit RTP Header Extension stream direction assigned for the SDES RTP Stream ID URI.
        /// </summary>
        public StreamDirection SdesRtpStreamIdDirection
        {
            // The same aggregation, applied to the SDES RTP stream ID extension.
            get { return CalculateAggregateHeaderDirection(_SdesRtpStreamIdPolicy, _SdesRtpStreamIdLocalDirection, _SdesRtpStreamIdRemoteDirection); }
        }

        #endregion

        #region SdesRtpStreamIdLocalDirection

        /// <summary>
        /// Gets an explicit RTP Header Extension stream direction assigned for the SDES RTP Stream ID URI on the local description.
        /// </summary>
        public StreamDirection SdesRtpStreamIdLocalDirection
        {
            get { return _SdesRtpStreamIdLocalDirection; }
        }

        #endregion

        #region SdesRtpStreamIdRemoteDirection

        /// <summary>
        /// Gets an explicit RTP Header Extension stream direction assigned for the SDES RTP Stream ID URI on the remote description.
        /// </summary>
        public StreamDirection SdesRtpStreamIdRemoteDirection
        {
            get { return _SdesRtpStreamIdRemoteDirection; }
        }

        #endregion

        #region SdesRepairedRtpStreamIdDirection

        /// <summary>
        /// Gets an explicit RTP Header Extension stream direction assigned for the SDES Repaired RTP Stream ID URI.
        /// </summary>
        public StreamDirection SdesRepairedRtpStreamIdDirection
        {
            // The same aggregation, applied to the SDES repaired RTP stream ID extension.
            get { return CalculateAggregateHeaderDirection(_SdesRepairedRtpStreamIdPolicy, _SdesRepairedRtpStreamIdLocalDirection, _SdesRepairedRtpStreamIdRemoteDirection); }
        }

        #endregion

        #region SdesRepairedRtpStreamIdLocalDirection

        /// <summary>
        /// Gets an explicit RTP Header Extension stream direction assigned for the SDES Repaired RTP Stream ID URI on the local description.
        /// </summary>
        public StreamDirection SdesRepairedRtpStreamIdLocalDirection
        {
            get { return _SdesRepairedRtpStreamIdLocalDirection; }
        }

        #endregion

        #region SdesRepairedRtpStreamIdRemoteDirection

        /// <summary>
        /// Gets an explicit RTP Header Extension stream direction assigned for the SDES Repaired RTP Stream ID URI on the remote description.
        /// </summary>
        public StreamDirection SdesRepairedRtpStreamIdRemoteDirection
        {
            get { return _SdesRepairedRtpStreamIdRemoteDirection; }
        }

        #endregion

        #region CalculateAggregateHeaderDirection

        /// <summary>
        /// Reconciles one header extension's local and remote directions into the direction
        /// actually used. The remote side is checked first. An Unset remote defers to the local
        /// value as it is, which may itself be Unset. An Inactive remote wins. A one-way remote
        /// flips to the opposite one-way direction unless the local side rules it out. Examples:
        /// remote SendOnly with local SendOnly gives Inactive; remote ReceiveOnly with local Unset
        /// gives SendOnly; remote SendReceive with local ReceiveOnly gives ReceiveOnly.
        /// </summary>
        private StreamDirection CalculateAggregateHeaderDirection(MediaHeaderExtensionPolicy policy, StreamDirection localDirection, StreamDirection remoteDirection)
        {
            // Checked before any direction, so a disabled extension is Inactive even when both
            // sides list it.
            if (policy == MediaHeaderExtensionPolicy.Disabled)
            {
                return StreamDirection.Inactive;
            }
            else if (remoteDirection == StreamDirection.Unset)
            {
                return localDirection;
            }
            else if (remoteDirection == StreamDirection.Inactive)
            {
                return remoteDirection;
            }
            else if (remoteDirection == StreamDirection.SendReceive)
            {
                // With a two-way remote, an explicit local direction is returned unchanged,
                // including Inactive.
                if (localDirection != StreamDirection.Unset)
                {
                    return localDirection;
                }
                return StreamDirection.SendReceive;
            }
            else if (remoteDirection == StreamDirection.SendOnly)
            {
                // The remote side only sends, so the local side can at most receive. A local
                // SendOnly or Inactive leaves nothing in common.
                if (localDirection == StreamDirection.Unset ||
                    localDirection == StreamDirection.ReceiveOnly ||
                    localDirection == StreamDirection.SendReceive)
                {
                    return StreamDirection.ReceiveOnly;
                }
                else
                {
                    return StreamDirection.Inactive;
                }
            }
            else if (remoteDirection == StreamDirection.ReceiveOnly)
            {
                // The mirror case: the remote side only receives, so the local side can at most
                // send.
                if (localDirection == StreamDirection.Unset ||
                    localDirection == StreamDirection.SendOnly ||
                    localDirection == StreamDirection.SendReceive)
                {
                    return StreamDirection.SendOnly;
                }
                else
                {
                    return StreamDirection.Inactive;
                }
            }
            else
            {
                // Reached for any StreamDirection value not matched above. Nothing in this class
                // catches it, so it propagates out of the direction getters and through
                // UpdateRtpHeaderExtensionRegistry into ProcessSdpMediaDescription.
                throw new Exception("Invalid case encountered while trying to identify RTP Header Extension Direction.");
            }
        }
        #endregion

        #region RtpHeaderExtensionRegistry

        /// <summary>
        /// Created lazily by the first create or process call and reused after that. Its entries
        /// are repopulated from processed descriptions and read back to write extmap lines into
        /// created descriptions.
        /// </summary>
        internal VALMEBEX.IceLink.Rtp.HeaderExtensionRegistry RtpHeaderExtensionRegistry
        {
            get;
            private set;
        }
        #endregion

        #region CreateRtpHeaderRegistry

        private VALMEBEX.IceLink.Rtp.HeaderExtensionRegistry CreateRtpHeaderRegistry(StreamDirection streamDirection)
        {
            // Seeds the registry from the four policies and the four local directions only; remote
            // directions are not passed in.
            return new VALMEBEX.IceLink.Rtp.HeaderExtensionRegistry(new VALMEBEX.IceLink.Rtp.HeaderExtensionRegistryArgs
            {
                StreamDirection = streamDirection,
                AbsoluteSenderTimePolicy = this._AbsoluteSenderTimePolicy,
                AbsoluteSenderTimeDirection = this._AbsoluteSenderTimeLocalDirection,
                SdesMidPolicy = this._SdesMidPolicy,
                SdesMidDirection = this._SdesMidLocalDirection,
                SdesRtpStreamIdPolicy = this._SdesRtpStreamIdPolicy,
                SdesRtpStreamIdDirection = this._SdesRtpStreamIdLocalDirection,
                SdesRepairedRtpStreamIdPolicy = _SdesRepairedRtpStreamIdPolicy,
                SdesRepairedRtpStreamIdDirection = _SdesRepairedRtpStreamIdLocalDirection,
            });
        }
        #endregion

        #region UpdateRtpHeaderExtensionRegistry

        /// <summary>
        /// Rebuilds the registry's entries from one media line's extmap attributes. For each
        /// recognized extension it records the direction this side's description gives it. It then
        /// recomputes the aggregate with the other side's last recorded direction and keeps only
        /// extensions whose aggregate is usable. Extensions absent from the description mark this
        /// side Inactive. The only return is true, and the caller ignores it.
        /// </summary>
        private bool UpdateRtpHeaderExtensionRegistry(VALMEBEX.IceLink.Sdp.Message sdpMessage, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, bool isLocalDescription, bool isOffer, bool isRenegotiation, StreamDirection streamDirection)
        {
            // Only a local offer during renegotiation pushes the current policies and local
            // directions into the registry before repopulating it; every other call keeps the
            // registry's existing settings.
            if (isRenegotiation && isOffer && isLocalDescription)
            {
                RtpHeaderExtensionRegistry.Update(new VALMEBEX.IceLink.Rtp.HeaderExtensionRegistryArgs
                {
                    StreamDirection = streamDirection,
                    AbsoluteSenderTimePolicy = this._AbsoluteSenderTimePolicy,
                    AbsoluteSenderTimeDirection = this._AbsoluteSenderTimeLocalDirection,
                    SdesMidPolicy = this._SdesMidPolicy,
                    SdesMidDirection = this._SdesMidLocalDirection,
                    SdesRtpStreamIdPolicy = this._SdesRtpStreamIdPolicy,
                    SdesRtpStreamIdDirection = this._SdesRtpStreamIdLocalDirection,
                    SdesRepairedRtpStreamIdPolicy = _SdesRepairedRtpStreamIdPolicy,
                    SdesRepairedRtpStreamIdDirection = _SdesRepairedRtpStreamIdLocalDirection,
                });
            }

            // Session-level extmaps are collected first so that a media-level extmap with the same
            // URI replaces them. For example, a session entry with id 3 and a media entry with id
            // 5 for one URI leaves only the id 5 entry.
            var extMapAttributes = sdpMessage.GetSessionLevelRtpExtMapAttributes();
            var uniqueAttributes = new Dictionary<string, VALMEBEX.IceLink.Sdp.Rtp.ExtMapAttribute>();
            if (extMapAttributes != null)
            {
                foreach (VALMEBEX.IceLink.Sdp.Rtp.ExtMapAttribute extMapAttribute in extMapAttributes)
                {
                    // Duplicate URIs within one level also collapse to one entry; the later
                    // attribute wins.
                    uniqueAttributes[extMapAttribute.Uri] = extMapAttribute;
                }
            }

            extMapAttributes = sdpMediaDescription.GetRtpExtMapAttributes();
            if (extMapAttributes != null)
            {
                foreach (VALMEBEX.IceLink.Sdp.Rtp.ExtMapAttribute extMapAttribute in extMapAttributes)
                {
                    uniqueAttributes[extMapAttribute.Uri] = extMapAttribute;
                }
            }

            // Collects only elements whose aggregate direction is neither Inactive nor Unset; this
            // list is what Populate receives.
            var registryElements = new List<VALMEBEX.IceLink.Rtp.HeaderExtensionRegistryElement>();

            bool haveAbsSendTime = false;
            bool haveSdesMid = false;
            bool haveSdesRtpStreamId = false;
            bool haveSdesRepairedRtpStreamId = false;

            if(uniqueAttributes != null)
            {
                foreach (var extMapAtt in uniqueAttributes.Values)
                {
                    VALMEBEX.IceLink.Rtp.HeaderExtensionRegistryElement registryElement = VALMEBEX.IceLink.Rtp.HeaderExtensionRegistryElement.GetElementFromAttribute(extMapAtt);
                    // A null element means GetElementFromAttribute did not map the attribute. It
                    // is skipped and affects neither the registry nor any recorded direction.
                    if (registryElement != null)
                    {
                        // If not local description, default to the passed-in direction.
                        if (!isLocalDescription && registryElement.Direction == StreamDirection.Unset)
                        {
                            registryElement.Direction = streamDirection;
                        }

                        // Each recognized type records this side's direction first, so the
                        // aggregate getter read next already combines it with the other side.
                        // Example: remote media line recvonly, an abs-send-time extmap without a
                        // direction, and local SendReceive. The remote direction becomes
                        // ReceiveOnly, the aggregate is SendOnly, and the element is stored as
                        // SendOnly.
                        if (registryElement.Type == VALMEBEX.IceLink.Rtp.HeaderExtensionType.AbsSendTime)
                        {
                            haveAbsSendTime = true;
                            // A local element without an explicit direction is recorded as Unset,
                            // which the aggregate treats as deferring to the remote side.
                            if (isLocalDescription)
                                _AbsoluteSenderTimeLocalDirection = registryElement.Direction;
                            else
                                _AbsoluteSenderTimeRemoteDirection = registryElement.Direction;

                            // Unset survives only while both sides are Unset, for example a
                            // direction-less local extmap processed before any remote description.
                            // Such an element is left out of the registry.
                            if (AbsoluteSenderTimeDirection != StreamDirection.Inactive && AbsoluteSenderTimeDirection != StreamDirection.Unset)
                            {
                                registryElement.Direction = AbsoluteSenderTimeDirection;
                                registryElements.Add(registryElement);
                            }
                        }
                        else if (registryElement.Type == VALMEBEX.IceLink.Rtp.HeaderExtensionType.SdesMid)
                        {
                            haveSdesMid = true;
                            if (isLocalDescription)
                                _SdesMidLocalDirection = registryElement.Direction;
                            else
                                _SdesMidRemoteDirection = registryElement.Direction;

                            if (SdesMidDirection != StreamDirection.Inactive && SdesMidDirection != StreamDirection.Unset)
                            {
                                registryElement.Direction = SdesMidDirection;
                                registryElements.Add(registryElement);
                            }
                        }
                        else if (registryElement.Type == VALMEBEX.IceLink.Rtp.HeaderExtensionType.SdesRtpStreamId)
                        {
                            haveSdesRtpStreamId = true;
                            if (isLocalDescription)
                                _SdesRtpStreamIdLocalDirection = registryElement.Direction;
                            else
                                _SdesRtpStreamIdRemoteDirection = registryElement.Direction;

                            if (SdesRtpStreamIdDirection != StreamDirection.Inactive && SdesRtpStreamIdDirection != StreamDirection.Unset)
                            {
                                registryElement.Direction = SdesRtpStreamIdDirection;
                                registryElements.Add(registryElement);
                            }
                        }
                        else if (registryElement.Type == VALMEBEX.IceLink.Rtp.HeaderExtensionType.SdesRepairedRtpStreamId)
                        {
                            haveSdesRepairedRtpStreamId = !haveSdesRepairedRtpStreamId ? true : haveSdesRepairedRtpStreamId;

                            if (isLocalDescription)
                                _SdesRepairedRtpStreamIdLocalDirection = registryElement.Direction;
                            else
                                _SdesRepairedRtpStreamIdRemoteDirection = registryElement.Direction;

                            if (SdesRepairedRtpStreamIdDirection != StreamDirection.Inactive && SdesRepairedRtpStreamIdDirection != StreamDirection.Unset)
                            {
                                registryElement.Direction = SdesRepairedRtpStreamIdDirection;
                                registryElements.Add(registryElement);
                            }
                        }
                    }
                }
            }

            // A side that omits an extension is marked Inactive for it. Local Inactive yields an
            // Inactive aggregate for every valid remote value, and remote Inactive always does, so
            // an extension missing from either side's last description is dropped from use.
            if (isLocalDescription)
            {
                if (!haveAbsSendTime)
                {
                    _AbsoluteSenderTimeLocalDirection = StreamDirection.Inactive;
                }
                if (!haveSdesMid)
                {
                    _SdesMidLocalDirection = StreamDirection.Inactive;
                }
                if (!haveSdesRtpStreamId)
                {
                    _SdesRtpStreamIdLocalDirection = StreamDirection.Inactive;
                }
                if (!haveSdesRepairedRtpStreamId)
                {
                    _SdesRepairedRtpStreamIdLocalDirection = StreamDirection.Inactive;
                }
            }
            else
            {
                if (!haveAbsSendTime)
                {
                    _AbsoluteSenderTimeRemoteDirection = StreamDirection.Inactive;
                }
                if (!haveSdesMid)
                {
                    _SdesMidRemoteDirection = StreamDirection.Inactive;
                }
                if (!haveSdesRtpStreamId)
                {
                    _SdesRtpStreamIdRemoteDirection = StreamDirection.Inactive;
                }
                if (!haveSdesRepairedRtpStreamId)
                {
                    _SdesRepairedRtpStreamIdRemoteDirection = StreamDirection.Inactive;
                }
            }

            // Hands the collected elements to the registry; an empty array is passed when nothing
            // survived.
            RtpHeaderExtensionRegistry.Populate(registryElements.ToArray());

            return true;
        }

        #endregion

        #region CreateSdpMediaDescription
        /// <summary>
        /// Creates the SDP media description.
        /// </summary>
        /// <param name="requirements">The media requirements.</param>
        /// <param name="sdpMessage">The existing SDP message, or <c>null</c> if none exists.</param>
        /// <param name="isOffer">If set to <c>true</c>, the local description is an offer.</param>
        /// <param name="renegotiation">If false, the description is an initial description.</param>
        /// <returns>A <see cref="VALMEBEX.IceLink.Sdp.MediaDescription" />.</returns>
        public override VALMEBEX.IceLink.Sdp.MediaDescription CreateSdpMediaDescription(MediaDescriptionRequirements requirements, VALMEBEX.IceLink.Sdp.Message sdpMessage, bool isOffer, bool renegotiation)
        {
            // A cast failure throws InvalidCastException, so requirements must be the MediaStream
            // form for this TFormat.
            MediaStreamMediaDescriptionRequirements<TFormat> mediaStreamRequirements = (MediaStreamMediaDescriptionRequirements<TFormat>)requirements;

            // Runs before the base call and everything below, so the REMB and header-extension
            // settings used here are those of the current requirements.
            ExtractPropertiesFromRequirements(mediaStreamRequirements);

            VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription = base.CreateSdpMediaDescription(requirements, sdpMessage, isOffer, renegotiation);

            // An offer states the local rtcp-mux preference. An answer keeps it only if the
            // processed remote offer left MultiplexingSupported true. For example, if the remote
            // offer lacked rtcp-mux, processing set false, and the answer omits rtcp-mux even when
            // the requirements allow it.
            if (isOffer)
            {
                MultiplexingSupported = mediaStreamRequirements.MultiplexingSupported;
            }
            else
            {
                MultiplexingSupported = MultiplexingSupported && mediaStreamRequirements.MultiplexingSupported;
            }

            if (MultiplexingSupported)
            {
                sdpMediaDescription.AddMediaAttribute(new VALMEBEX.IceLink.Sdp.Rtcp.MuxAttribute());
            }

            //Add RTCP attribute unless the stream is inactive
            if (mediaStreamRequirements.Direction != StreamDirection.Inactive)
            {
                // The rtcp line advertises the likely secondary transport address. Its port is
                // written as 0 while Disabled is set, but the address still comes from the
                // requirements.
                string transportAddressIpAddress = mediaStreamRequirements.LikelySecondaryTransportAddress.IPAddress;
                int transportAddressPort = mediaStreamRequirements.LikelySecondaryTransportAddress.Port;
                sdpMediaDescription.AddMediaAttribute(new VALMEBEX.IceLink.Sdp.Rtcp.Attribute(Disabled ? 0 : transportAddressPort, transportAddressIpAddress));
            }

            //Add DirectionAttribute (sendrecv, sendonly, recvonly, inactive)
            StreamDirection direction = mediaStreamRequirements.Direction;
            // Remembered so that a later processed local description can be compared with it.
            LocalDirection = direction;
            VALMEBEX.IceLink.Sdp.DirectionAttribute directionAttribute = VALMEBEX.IceLink.Sdp.DirectionAttribute.GenerateDirectionAttribute(direction);
            sdpMediaDescription.AddMediaAttribute(directionAttribute);

            //Set media type
            sdpMediaDescription.Media.MediaType = VALMEBEX.IceLink.Sdp.MediaType.FromStreamType(requirements.StreamType);

            //Set transport protocol (RTP/SAVP or RTP/AVP)
            sdpMediaDescription.Media.TransportProtocol = VALMEBEX.IceLink.Sdp.Rtp.Media.GenerateRtpProfile(requirements.StreamType, _RemoteSupportsRtcpFeedback, UseDtls, EncryptionMode != EncryptionMode.Null);

            //Add RtpMap attributes and format description
            VALMEBEX.IceLink.Sdp.Rtp.MapAttribute rtpMapAttribute = null;
            // Each policy is reduced to a yes/no flag; only Negotiated adds the matching attribute
            // below.
            bool redFecPolicyNegotiated = mediaStreamRequirements.RedFecPolicy == RedFecPolicy.Negotiated;
            bool nackPolicyNegotiated = mediaStreamRequirements.NackPolicy == NackPolicy.Negotiated;
            bool nackPliPolicyNegotiated = mediaStreamRequirements.NackPliPolicy == NackPliPolicy.Negotiated;
            bool ccmFirPolicyNegotiated = mediaStreamRequirements.CcmFirPolicy == CcmFirPolicy.Negotiated;
            bool ccmLrrPolicyNegotiated = mediaStreamRequirements.CcmLrrPolicy == CcmLrrPolicy.Negotiated;
            bool ccmTmmbrPolicyNegotiated = mediaStreamRequirements.CcmTmmbrPolicy == CcmTmmbrPolicy.Negotiated;
            bool ccmTmmbnPolicyNegotiated = mediaStreamRequirements.CcmTmmbnPolicy == CcmTmmbnPolicy.Negotiated;
            // Starts true and is ANDed per format, so one variable-bitrate format makes the stream
            // variable. With no formats at all it stays true and no bandwidth lines are written.
            bool isFixedBitrate = true;
            // Collects payload types, each followed by a space; for example 96, 97 and 98 give "96
            // 97 98 " before TrimEnd.
            string formatDescription = "";
            foreach (TFormat receiveFormat in mediaStreamRequirements.Formats)
            {
                isFixedBitrate &= receiveFormat.IsFixedBitrate;

                // RED and ULPFEC formats get an rtpmap only when RED+FEC is negotiated, and they
                // never receive a plain NACK attribute.
                bool isFec = FormatIsFec(receiveFormat.Name);

                if ((!isFec) || // media format?
                    (isFec && redFecPolicyNegotiated)) // fec format and RED+FEC negotiated?
                {
                    //Add RtpMap attribute
                    rtpMapAttribute = new VALMEBEX.IceLink.Sdp.Rtp.MapAttribute(receiveFormat.RegisteredPayloadType, receiveFormat.Name, receiveFormat.ClockRate, receiveFormat.Parameters);
                    // Only formats that pass the filter reach the m-line format list, so that list
                    // and the rtpmap lines stay in step.
                    formatDescription += receiveFormat.RegisteredPayloadType.ToString() + " ";
                    sdpMediaDescription.AddMediaAttribute(rtpMapAttribute);

                    //Add RTCP Feedback Nack attribute (for RTCP FB-based NACK)
                    if (nackPolicyNegotiated && (!isFec))
                    {
                        rtpMapAttribute.AddRelatedRtcpFeedbackAttribute(VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute.NackAttribute(receiveFormat.RegisteredPayloadType));
                    }

                    //Add FMTP attribute (video)
                    if (requirements.StreamType == StreamType.Video)
                    {
                        //Add RTCP Feedback Nack PLI attribute (for RTCP FB-based PLI)
                        if (nackPliPolicyNegotiated)
                        {
                            // The PLI, FIR, LRR, TMMBR and TMMBN lines are written only for video;
                            // an audio format gets at most NACK and REMB feedback.
                            rtpMapAttribute.AddRelatedRtcpFeedbackAttribute(VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute.NackPliAttribute(receiveFormat.RegisteredPayloadType));
                        }

                        //Add RTCP Feedback CCM FIR attribute (for RTCP FB-based FIR)
                        if (ccmFirPolicyNegotiated)
                        {
                            rtpMapAttribute.AddRelatedRtcpFeedbackAttribute(VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute.CcmFirAttribute(receiveFormat.RegisteredPayloadType));
                        }

                        //Add RTCP Feedback CCM LRR attribute (for RTCP FB-based LRR)
                        if (ccmLrrPolicyNegotiated)
                        {
                            rtpMapAttribute.AddRelatedRtcpFeedbackAttribute(VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute.CcmLrrAttribute(receiveFormat.RegisteredPayloadType));
                        }

                        //Add RTCP Feedback CCM TMMBR attribute (for RTCP FB-based TMMBR)
                        if (ccmTmmbrPolicyNegotiated)
                        {
                            rtpMapAttribute.AddRelatedRtcpFeedbackAttribute(VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute.CcmTmmbrAttribute(receiveFormat.RegisteredPayloadType));
                        }

                        //Add RTCP Feedback CCM TMMBN attribute (for RTCP FB-based TMMBN)
                        if (ccmTmmbnPolicyNegotiated)
                        {
                            rtpMapAttribute.AddRelatedRtcpFeedbackAttribute(VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute.CcmTmmbnAttribute(receiveFormat.RegisteredPayloadType));
                        }

                        //Add related format parameters attribute if needed (video)
                        if (receiveFormat.Name.Equals(VideoFormat.H264Name, StringComparison.OrdinalIgnoreCase))
                        {
                            VALMEBEX.IceLink.Sdp.FormatParametersAttribute parameters = new VALMEBEX.IceLink.Sdp.FormatParametersAttribute(receiveFormat.RegisteredPayloadType);
                            // profile-level-id is written only when both parts exist, as their
                            // plain concatenation: profile "AB" with level "CD" gives "ABCD".
                            if (receiveFormat.Profile != null && receiveFormat.Level != null)
                            {
                                parameters.SetFormatSpecificParameter("profile-level-id", receiveFormat.Profile + receiveFormat.Level);
                            }
                            // A non-strict level adds level-asymmetry-allowed=1.
                            if (!receiveFormat.LevelIsStrict)
                            {
                                parameters.SetFormatSpecificParameter("level-asymmetry-allowed", "1");
                            }
                            if (receiveFormat.PacketizationMode != null)
                            {
                                parameters.SetFormatSpecificParameter("packetization-mode", receiveFormat.PacketizationMode.ToString());
                            }
                            // For H.264 the fmtp attribute is attached even when none of the three
                            // parameters was set.
                            rtpMapAttribute.RelatedFormatParametersAttribute = parameters;
                        }
                        if(receiveFormat.Name.Equals(VideoFormat.H265Name, StringComparison.OrdinalIgnoreCase))
                        {
                            VALMEBEX.IceLink.Sdp.FormatParametersAttribute parameters = new VALMEBEX.IceLink.Sdp.FormatParametersAttribute(receiveFormat.RegisteredPayloadType);
                            if(receiveFormat.Profile != null)
                            {
                                parameters.SetFormatSpecificParameter("profile-id", receiveFormat.Profile);
                            }
                            if(receiveFormat.Level != null)
                            {
                                parameters.SetFormatSpecificParameter("level-id", receiveFormat.Level);
                            }
                            if(receiveFormat.Tier != null)
                            {
                                parameters.SetFormatSpecificParameter("tier-flag", receiveFormat.Tier);
                            }
                            // For H.265 the fmtp attribute is attached only when at least one
                            // parameter was set.
                            if(!String.IsNullOrEmpty(parameters.FormatSpecificParameters))
                            {
                                rtpMapAttribute.RelatedFormatParametersAttribute = parameters;
                            }
                        }
                    }

                    //Add RTCP Feedback Remb attribute (for RTCP FB-based REMB)
                    if (mediaStreamRequirements.RembPolicy != RembPolicy.Disabled)
                    {
                        // Any policy other than Disabled adds REMB, and it goes on every written
                        // format, FEC formats included.
                        rtpMapAttribute.AddRelatedRtcpFeedbackAttribute(VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute.RembAttribute(receiveFormat.RegisteredPayloadType));
                    }
                }
            }
            // Removes the trailing space; with no written formats the list is empty.
            sdpMediaDescription.Media.FormatDescription = formatDescription.TrimEnd();

            //Setup local bandwidth attribute
            var sdpBandwidthAttributes = sdpMediaDescription.Bandwidths; //make a copy
            foreach (var sdpBandwidthAttribute in sdpBandwidthAttributes)
            {
                sdpMediaDescription.RemoveBandwidth(sdpBandwidthAttribute);
            }
            // LocalBandwidth is in kilobits per second. A value of 2000 writes TIAS 2000000 (bits
            // per second) and AS 2000. Zero, a negative value or an all-fixed-bitrate format list
            // leaves no bandwidth lines, because the existing ones were just removed.
            int localBandwidth = mediaStreamRequirements.LocalBandwidth;
            if (!isFixedBitrate &&
                localBandwidth > 0)
            {
                sdpMediaDescription.AddBandwidth(new VALMEBEX.IceLink.Sdp.Bandwidth(VALMEBEX.IceLink.Sdp.BandwidthType.TransportIndependentApplicationSpecificMaximum, localBandwidth * 1000));
                sdpMediaDescription.AddBandwidth(new VALMEBEX.IceLink.Sdp.Bandwidth(VALMEBEX.IceLink.Sdp.BandwidthType.ApplicationSpecific, localBandwidth)); // For legacy support
            }

            // Created here only if no earlier processing call created it.
            if (RtpHeaderExtensionRegistry == null)
            {
                RtpHeaderExtensionRegistry = CreateRtpHeaderRegistry(direction);
            }
            // Extmap lines come from the registry's entries, each fitted to the stream's direction
            // by ObtainRtpExtMapAttributes.
            var newAttributes = ObtainRtpExtMapAttributes(RtpHeaderExtensionRegistry, direction);
            foreach (VALMEBEX.IceLink.Sdp.Attribute newAttribute in newAttributes)
            {
                sdpMediaDescription.AddMediaAttribute(newAttribute);
            }

            // Modify SDP media description by utility
            sdpMediaDescription = _MediaStreamMediaDescriptionManagerUtility.UpdateSdpMediaDescription(sdpMediaDescription, mediaStreamRequirements);

            return sdpMediaDescription;
        }

        /// <summary>
        /// Compares exactly and case-sensitively against the RED and ULPFEC names. It filters
        /// formats when writing, detects remote RED+FEC support, and selects which local rtpmaps to
        /// drop.
        /// </summary>
        private bool FormatIsFec(string formatName)
        {
            if (formatName == MediaFormat<TFormat>.RedName)
                return true;

            if (formatName == MediaFormat<TFormat>.UlpFecName)
                return true;

            return false;
        }
        #endregion

        /// <summary>
        /// Overwrites the REMB policy, the four header-extension policies and the four local
        /// extension directions. Each create or process call therefore resets the local directions
        /// to the configured values before a processed local description can replace them.
        /// </summary>
        private void ExtractPropertiesFromRequirements(MediaStreamMediaDescriptionRequirements<TFormat> mediaStreamRequirements)
        {
            _RembPolicy = mediaStreamRequirements.RembPolicy;
            _AbsoluteSenderTimePolicy = mediaStreamRequirements.AbsoluteSenderTimePolicy;
            _AbsoluteSenderTimeLocalDirection = mediaStreamRequirements.AbsoluteSenderTimeLocalDirection;
            _SdesMidPolicy = mediaStreamRequirements.SdesMidPolicy;
            _SdesMidLocalDirection = mediaStreamRequirements.SdesMidLocalDirection;
            _SdesRtpStreamIdPolicy = mediaStreamRequirements.SdesRtpStreamIdPolicy;
            _SdesRtpStreamIdLocalDirection = mediaStreamRequirements.SdesRtpStreamIdLocalDirection;
            _SdesRepairedRtpStreamIdPolicy = mediaStreamRequirements.SdesRepairedRtpStreamIdPolicy;
            _SdesRepairedRtpStreamIdLocalDirection = mediaStreamRequirements.SdesRepairedRtpStreamIdLocalDirection;
        }

        #region ProcessSdpMediaDescription
        /// <summary>
        /// Processes the SDP media description.
        /// </summary>
        /// <param name="mediaRequirements">The media requirements.</param>
        /// <param name="sdpMessage">The SDP message.</param>
        /// <param name="index">The index of the media description to process.</param>
        /// <param name="isLocalDescription">If set to <c>true</c>, we are processing a local description, otherwise, a remote description.</param>
        /// <param name="isRenegotiation">If false, the description is an initial description.</param>
        /// <param name="isOffer">If set to <c>true</c>, the description is an offer.</param>
        /// <returns>An <see cref="Error" />, or <c>null</c> if successful.</returns>
        public override Error ProcessSdpMediaDescription(MediaDescriptionRequirementsBase mediaRequirements, VALMEBEX.IceLink.Sdp.Message sdpMessage, int index,
            bool isLocalDescription, bool isRenegotiation, bool isOffer)
        {
            // Same cast rule as in CreateSdpMediaDescription.
            MediaStreamMediaDescriptionRequirements<TFormat> mediaStreamRequirements = (MediaStreamMediaDescriptionRequirements<TFormat>)mediaRequirements;
            ExtractPropertiesFromRequirements(mediaStreamRequirements);

            //Process media description
            Error error = base.ProcessSdpMediaDescription(mediaRequirements, sdpMessage, index, isLocalDescription, isRenegotiation, isOffer);
            // A base error returns before any state below is touched, although the properties
            // extracted just above are already applied.
            if (error != null)
            {
                return error;
            }

            // The index is used here without any range check of its own.
            VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription = sdpMessage.MediaDescriptions[index];

            // The mute result is stored for whichever side is being processed.
            bool muted = _MediaStreamMediaDescriptionManagerUtility.CheckIfMuted(sdpMediaDescription);
            if (isLocalDescription)
            {
                LocalMuted = muted;
            }
            else
            {
                RemoteMuted = muted;
            }

            // Works out the effective direction: media level first, then session level, then
            // SendReceive. A message with no direction attribute at either level gives
            // SendReceive.
            StreamDirection streamDirection = sdpMediaDescription.StreamDirection;
            if (streamDirection == StreamDirection.Unset)
            {
                streamDirection = sdpMessage.GetSessionLevelDirection();
            }
            if (streamDirection == StreamDirection.Unset)
            {
                streamDirection = StreamDirection.SendReceive;
            }

            // This could already be populated if rehydrating
            if (RtpHeaderExtensionRegistry == null)
            {
                RtpHeaderExtensionRegistry = CreateRtpHeaderRegistry(streamDirection);
            }

            // Runs for every processed description, local or remote, so the extension directions
            // track both sides.
            UpdateRtpHeaderExtensionRegistry(sdpMessage, sdpMediaDescription, isLocalDescription, isOffer, isRenegotiation, streamDirection);

            // Media-level rtcp-mux counts first; without it the session level is asked.
            bool rtcpMultiplexingSupported = sdpMediaDescription.RtcpMultiplexingSupported;
            if (!rtcpMultiplexingSupported)
            {
                rtcpMultiplexingSupported = sdpMessage.GetSessionLevelRtcpMultiplexingSupport();
            }
            // If the requirements allow mux and only the session level carries rtcp-mux, the
            // result is true. If the requirements disallow mux, the result is false whatever the
            // SDP says.
            MultiplexingSupported = mediaStreamRequirements.MultiplexingSupported;
            MultiplexingSupported &= rtcpMultiplexingSupported;

            if (isLocalDescription)
            {
                // A local direction that differs from the one recorded at creation is accepted
                // either way; only for an answer is a debug note logged.
                if (streamDirection != LocalDirection)
                {
                    if (!isOffer)
                    {
                        _log.Debug("Stream direction was modified in local SDP description. This action may have unintended consequences. Use Stream.ChangeDirection() instead.");
                    }
                    LocalDirection = streamDirection;
                }

                EncodingInfo[] sendEncodings = mediaStreamRequirements.SendEncodings;
                EncodingInfo[] receiveEncodings = mediaStreamRequirements.ReceiveEncodings;

                // Assigns RIDs to the encodings before anything is written. An error here returns
                // before the local lists are cleared.
                error = SetRtpStreamIds(sendEncodings, receiveEncodings, isRenegotiation, isOffer);
                if (error != null)
                {
                    return error;
                }

                // Cleared only after RID assignment succeeds, then rebuilt below. An error from
                // either encodings step returns before anything is added, so the lists stay empty.
                _LocalSynchronizationSources.Clear();
                _LocalSendRtpStreamIds.Clear();
                _LocalReceiveRtpStreamIds.Clear();

                // Receive encodings are written before send encodings, so receive rid lines come
                // before send rid lines.
                if (receiveEncodings != null)
                {
                    error = ProcessReceiveEncodings(receiveEncodings, sdpMediaDescription, isOffer, mediaStreamRequirements);
                    if (error != null)
                    {
                        return error;
                    }
                }

                if (sendEncodings != null)
                {
                    error = ProcessSendEncodings(sendEncodings, sdpMediaDescription, isOffer, mediaStreamRequirements);
                    if (error != null)
                    {
                        return error;
                    }
                }

                // Read back from the description after the encodings were written. This includes
                // SSRCs just added with a CNAME as well as any that were already present.
                foreach (VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute ssrcAttribute in sdpMediaDescription.GetSsrcAttributes(VALMEBEX.IceLink.Sdp.Rtp.SsrcAttributeName.CName))
                {
                    _LocalSynchronizationSources.Add(ssrcAttribute.SynchronizationSource);
                }

                // The RID lists likewise reflect every rid attribute now in the description, not
                // only those written just above.
                foreach (VALMEBEX.IceLink.Sdp.Rtp.RidAttribute ridAttribute in sdpMediaDescription.GetRidAttributes(VALMEBEX.IceLink.Sdp.Rtp.RidDirection.Send))
                {
                    _LocalSendRtpStreamIds.Add(ridAttribute.Id);
                }

                foreach (VALMEBEX.IceLink.Sdp.Rtp.RidAttribute ridAttribute in sdpMediaDescription.GetRidAttributes(VALMEBEX.IceLink.Sdp.Rtp.RidDirection.Receive))
                {
                    _LocalReceiveRtpStreamIds.Add(ridAttribute.Id);
                }
            }
            else
            {
                RemoteDirection = streamDirection;

                // Decides the value passed to GenerateRtpProfile for the next created local
                // description.
                _RemoteSupportsRtcpFeedback = VALMEBEX.IceLink.Sdp.Rtp.Media.SupportsRtcpBasedFeedback(sdpMediaDescription.Media.TransportProtocol);

                VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute[] ssrcAttributes = sdpMediaDescription.GetSsrcAttributes();
                _RemoteSynchronizationSources.Clear();
                // With no ssrc attributes, the SSRC list stays empty and the media and track IDs
                // keep their earlier values.
                if (ssrcAttributes.Length > 0)
                {
                    foreach (VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute ssrcAttribute in ssrcAttributes)
                    {
                        if (ssrcAttribute.Name == VALMEBEX.IceLink.Sdp.Rtp.SsrcAttributeName.CName)
                        {
                            _RemoteSynchronizationSources.Add(ssrcAttribute.SynchronizationSource);
                        }
                    }

                    foreach (VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute ssrcAttribute in ssrcAttributes)
                    {
                        if (ssrcAttribute.Name == VALMEBEX.IceLink.Sdp.Rtp.SsrcAttributeName.MediaStreamLabel)
                        {
                            // Later attributes win, so with several mslabel lines the last one
                            // sets the media ID.
                            RemoteDescriptionMediaId = ssrcAttribute.Value;
                        }
                        else if (ssrcAttribute.Name == VALMEBEX.IceLink.Sdp.Rtp.SsrcAttributeName.Label)
                        {
                            RemoteDescriptionTrackId = ssrcAttribute.Value;
                        }
                    }

                    // Overwrite any of the above with values from "MSID" attribute if present
                    foreach (VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute ssrcAttribute in ssrcAttributes)
                    {
                        if (ssrcAttribute.Value != null && ssrcAttribute.Name == VALMEBEX.IceLink.Sdp.Rtp.SsrcAttributeName.MediaStreamId)
                        {
                            // The msid value is split on single spaces: "streamA trackB" gives
                            // media ID "streamA" and track ID "trackB". A value without a space
                            // sets only the media ID. This pass runs last, so msid overrides
                            // mslabel and label.
                            string[] parts = ssrcAttribute.Value.Split(' ');
                            if (parts.Length > 0)
                            {
                                RemoteDescriptionMediaId = parts[0];
                            }
                            if (parts.Length > 1)
                            {
                                RemoteDescriptionTrackId = parts[1];
                            }
                        }
                    }
                }

                // Replaced with the remote description's send RIDs, not merged with the earlier
                // ones.
                _RemoteSendRtpStreamIds.Clear();
                foreach (VALMEBEX.IceLink.Sdp.Rtp.RidAttribute ridAttribute in sdpMediaDescription.GetRidAttributes(VALMEBEX.IceLink.Sdp.Rtp.RidDirection.Send))
                {
                    _RemoteSendRtpStreamIds.Add(ridAttribute.Id);
                }

                _RemoteReceiveRtpStreamIds.Clear();
                foreach (VALMEBEX.IceLink.Sdp.Rtp.RidAttribute ridAttribute in sdpMediaDescription.GetRidAttributes(VALMEBEX.IceLink.Sdp.Rtp.RidDirection.Receive))
                {
                    _RemoteReceiveRtpStreamIds.Add(ridAttribute.Id);
                }

                // -1 stands for no remote limit when there is no positive TIAS line.
                RemoteBandwidth = -1;
                foreach (VALMEBEX.IceLink.Sdp.Bandwidth sdpBandwidth in sdpMediaDescription.Bandwidths)
                {
                    // The type match ignores case; AS lines are not read here.
                    if (sdpBandwidth.BandwidthType.ToUpper() == "TIAS" &&
                        sdpBandwidth.Value > 0)
                    {
                        // TIAS is in bits per second, so 1500500 becomes 1500 kbps with the
                        // remainder truncated. The first matching line ends the search.
                        RemoteBandwidth = (int)(sdpBandwidth.Value / 1000);
                        break;
                    }
                }
            }

            //Process RtpMap attributes
            VALMEBEX.IceLink.Sdp.Rtp.MapAttribute[] rtpMapAttributes = sdpMediaDescription.GetRtpMapAttributes();
            // Pruning runs only for a local answer; a local offer's rtpmaps are left as written.
            // For a remote description each rtpmap can only switch remote-support flags on.
            foreach (VALMEBEX.IceLink.Sdp.Rtp.MapAttribute rtpMapAtt in rtpMapAttributes)
            {
                if (isLocalDescription)
                {
                    //Process _RemoteSupports* fields if we're an answer
                    if (!isOffer)
                    {
                        //Process RTCP FB-based NACK PLI
                        if (!RemoteSupportsNackPli || !NackPliEnabled)
                        {
                            // Each feedback type is removed when the remote did not offer it or it
                            // is not enabled. The enabled flags read here are those left by the
                            // previous processing call, normally the remote offer.
                            VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute nackPliFeedbackAttribute = rtpMapAtt.GetRelatedNackPliFeedbackAttribute();
                            if (nackPliFeedbackAttribute != null)
                            {
                                rtpMapAtt.RemoveRelatedRtcpFeedbackAttribute(nackPliFeedbackAttribute);
                            }
                        }

                        //Process RTCP FB-based NACK
                        if (!RemoteSupportsNack || !NackEnabled)
                        {
                            VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute nackFeedbackAttribute = rtpMapAtt.GetRelatedNackFeedbackAttribute();
                            if (nackFeedbackAttribute != null)
                            {
                                rtpMapAtt.RemoveRelatedRtcpFeedbackAttribute(nackFeedbackAttribute);
                            }
                        }

                        //Process RTCP FB-based CCM FIR
                        if (!RemoteSupportsCcmFir || !CcmFirEnabled)
                        {
                            VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute ccmFirAttribute = rtpMapAtt.GetRelatedCcmFirFeedbackAttribute();
                            if (ccmFirAttribute != null)
                            {
                                rtpMapAtt.RemoveRelatedRtcpFeedbackAttribute(ccmFirAttribute);
                            }
                        }

                        //Process RTCP FB-based CCM LRR
                        if (!RemoteSupportsCcmLrr || !CcmLrrEnabled)
                        {
                            VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute ccmLrrAttribute = rtpMapAtt.GetRelatedCcmLrrFeedbackAttribute();
                            if (ccmLrrAttribute != null)
                            {
                                rtpMapAtt.RemoveRelatedRtcpFeedbackAttribute(ccmLrrAttribute);
                            }
                        }

                        //Process RTCP FB-based CCM TMMBR
                        if (!RemoteSupportsCcmTmmbr || !CcmTmmbrEnabled)
                        {
                            VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute ccmTmmbrAttribute = rtpMapAtt.GetRelatedCcmTmmbrFeedbackAttribute();
                            if (ccmTmmbrAttribute != null)
                            {
                                rtpMapAtt.RemoveRelatedRtcpFeedbackAttribute(ccmTmmbrAttribute);
                            }
                        }

                        //Process RTCP FB-based CCM TMMBN
                        if (!RemoteSupportsCcmTmmbn || !CcmTmmbnEnabled)
                        {
                            VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute ccmTmmbnAttribute = rtpMapAtt.GetRelatedCcmTmmbnFeedbackAttribute();
                            if (ccmTmmbnAttribute != null)
                            {
                                rtpMapAtt.RemoveRelatedRtcpFeedbackAttribute(ccmTmmbnAttribute);
                            }
                        }

                        //Process RED+FEC formats
                        if (!RemoteSupportsRedFec || !RedFecEnabled)
                        {
                            // A RED or ULPFEC rtpmap is removed from the description entirely, not
                            // just its feedback lines.
                            if (FormatIsFec(rtpMapAtt.FormatName))
                            {
                                sdpMediaDescription.RemoveMediaAttribute(rtpMapAtt);
                            }
                        }

                        //Process RTCP FB-based REMB
                        if (!_RemoteSupportedRembPayloadTypes.ContainsKey(rtpMapAtt.PayloadType) || !RembEnabled)
                        {
                            // REMB is kept only on payload types whose remote rtpmap carried REMB,
                            // and only while RembEnabled holds.
                            VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute rembAttribute = rtpMapAtt.GetRelatedRembFeedbackAttribute();
                            if (rembAttribute != null)
                            {
                                rtpMapAtt.RemoveRelatedRtcpFeedbackAttribute(rembAttribute);
                            }
                        }
                    }
                }
                else
                {
                    // One rtpmap is enough to switch a flag on; a description that lacks the
                    // attribute does not switch it off.
                    if (rtpMapAtt.GetRelatedNackFeedbackAttribute() != null)
                    {
                        RemoteSupportsNack = true;
                    }
                    
                    if (rtpMapAtt.GetRelatedNackPliFeedbackAttribute() != null)
                    {
                        RemoteSupportsNackPli = true;
                    }

                    if (rtpMapAtt.GetRelatedCcmFirFeedbackAttribute() != null)
                    {
                        RemoteSupportsCcmFir = true;
                    }

                    if (rtpMapAtt.GetRelatedCcmLrrFeedbackAttribute() != null)
                    {
                        RemoteSupportsCcmLrr = true;
                    }

                    if (rtpMapAtt.GetRelatedCcmTmmbrFeedbackAttribute() != null)
                    {
                        RemoteSupportsCcmTmmbr = true;
                    }

                    if (rtpMapAtt.GetRelatedCcmTmmbnFeedbackAttribute() != null)
                    {
                        RemoteSupportsCcmTmmbn = true;
                    }

                    if (FormatIsFec(rtpMapAtt.FormatName))
                    {
                        RemoteSupportsRedFec = true;
                    }

                    // Each payload type is recorded once, which keeps Add from throwing on a
                    // duplicate key.
                    if (!_RemoteSupportedRembPayloadTypes.ContainsKey(rtpMapAtt.PayloadType))
                    {
                        VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute rembAttribute = rtpMapAtt.GetRelatedRembFeedbackAttribute();
                        if (rembAttribute != null)
                        {
                            _RemoteSupportedRembPayloadTypes.Add(rtpMapAtt.PayloadType, 0);
                        }
                    }
                }
            }

            // Audio turns off only NACK and RED+FEC; the PLI and CCM flags keep their earlier
            // values. A stream type other than audio or video changes none of the flags.
            if (mediaStreamRequirements.StreamType == StreamType.Audio)
            {
                NackEnabled = false;
                RedFecEnabled = false;
            }
            else if (mediaStreamRequirements.StreamType == StreamType.Video)
            {
                // A local offer enables features from policy alone, since no remote answer has
                // been processed yet for it.
                if (isLocalDescription && isOffer)
                {
                    NackEnabled = mediaStreamRequirements.NackPolicy == NackPolicy.Negotiated;
                    NackPliEnabled = mediaStreamRequirements.NackPliPolicy == NackPliPolicy.Negotiated;
                    CcmFirEnabled = mediaStreamRequirements.CcmFirPolicy == CcmFirPolicy.Negotiated;
                    CcmLrrEnabled = mediaStreamRequirements.CcmLrrPolicy == CcmLrrPolicy.Negotiated;
                    CcmTmmbrEnabled = mediaStreamRequirements.CcmTmmbrPolicy == CcmTmmbrPolicy.Negotiated;
                    CcmTmmbnEnabled = mediaStreamRequirements.CcmTmmbnPolicy == CcmTmmbnPolicy.Negotiated;
                    RedFecEnabled = mediaStreamRequirements.RedFecPolicy == RedFecPolicy.Negotiated;
                }
                else
                {
                    // Otherwise both conditions are needed. For example, remote FIR on any rtpmap
                    // plus a Negotiated CcmFirPolicy gives true; if either is missing, the result
                    // is false.
                    NackEnabled = RemoteSupportsNack && mediaStreamRequirements.NackPolicy == NackPolicy.Negotiated;
                    NackPliEnabled = RemoteSupportsNackPli && mediaStreamRequirements.NackPliPolicy == NackPliPolicy.Negotiated;
                    CcmFirEnabled = RemoteSupportsCcmFir && mediaStreamRequirements.CcmFirPolicy == CcmFirPolicy.Negotiated;
                    CcmLrrEnabled = RemoteSupportsCcmLrr && mediaStreamRequirements.CcmLrrPolicy == CcmLrrPolicy.Negotiated;
                    CcmTmmbrEnabled = RemoteSupportsCcmTmmbr && mediaStreamRequirements.CcmTmmbrPolicy == CcmTmmbrPolicy.Negotiated;
                    CcmTmmbnEnabled = RemoteSupportsCcmTmmbn && mediaStreamRequirements.CcmTmmbnPolicy == CcmTmmbnPolicy.Negotiated;
                    RedFecEnabled = RemoteSupportsRedFec && mediaStreamRequirements.RedFecPolicy == RedFecPolicy.Negotiated;
                }
            }

            // This is null here, because every non-null error has already been returned above.
            return error;
        }
        #endregion

        #region SetRtpStreamIds

        /// <summary>
        /// Assigns RTP stream IDs to encodings only during an initial negotiation; a renegotiation
        /// leaves existing IDs as they are. It returns an error only when an initial answer has
        /// more send encodings than the remote offer has receive RIDs.
        /// </summary>
        private Error SetRtpStreamIds(EncodingInfo[] sendEncodings, EncodingInfo[] receiveEncodings, bool isRenegotiation, bool isOffer)
        {
            /* Set send RTP stream IDs */

            List<string> usedRtpStreamIds = new List<string>();

            // Initial answer: send encodings take the remote receive RIDs position by position.
            // With remote receive RIDs "a", "b" and "c", two send encodings get "a" and "b", and
            // four send encodings produce an error. With no remote receive RIDs, nothing is
            // assigned.
            if (!isOffer && !isRenegotiation)
            {
                if (sendEncodings != null)
                {
                    string[] receiveRids = RemoteReceiveRtpStreamIds;
                    if (receiveRids.Length > 0)
                    {
                        if (sendEncodings.Length > RemoteReceiveRtpStreamIds.Length)
                        {
                            return new Error(ErrorCode.LocalDescriptionError, new Exception("Send encoding count in answer must not exceed receive encoding count in offer."));
                        }
                        for(int x = 0; x < sendEncodings.Length; x++)
                        {
                            // The IDs are written into the caller's EncodingInfo objects, so the
                            // change is seen through the requirements' arrays that
                            // ProcessSdpMediaDescription passes on.
                            sendEncodings[x].RtpStreamId = receiveRids[x];
                            usedRtpStreamIds.Add(sendEncodings[x].RtpStreamId);
                        }
                    }
                }
            }

            // Initial offer: numeric IDs count up from "0", through the receive encodings and then
            // the send encodings. Two receive and three send encodings give "0" and "1", then "2",
            // "3" and "4".
            if (isOffer && !isRenegotiation)
            {
                // One counter is shared so that the send IDs continue after the receive IDs.
                int rtpStreamIndex = 0;

                if (receiveEncodings != null)
                {
                    foreach (EncodingInfo encoding in receiveEncodings)
                    {
                        encoding.RtpStreamId = GetRtpStreamId(usedRtpStreamIds, rtpStreamIndex, out rtpStreamIndex);
                    }
                }

                if (sendEncodings != null)
                {
                    foreach (EncodingInfo encoding in sendEncodings)
                    {
                        encoding.RtpStreamId = GetRtpStreamId(usedRtpStreamIds, rtpStreamIndex, out rtpStreamIndex);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Turns the counter into a decimal string, skipping any value already in usedRtpStreamIds,
        /// and hands back the next counter value. With "0" and "1" used and a counter of 0, it
        /// tries "0" and "1", returns "2", and the next counter is 3. The list is not updated here;
        /// IDs from one run stay distinct because the counter only grows.
        /// </summary>
        private String GetRtpStreamId(List<string> usedRtpStreamIds, int rtpStreamIndex, out int rtpStreamIndexPlus)
        {
            string rtpStreamId;
            do
            {
                rtpStreamId = rtpStreamIndex.ToString();
                rtpStreamIndex++;
            }
            while (usedRtpStreamIds.Contains(rtpStreamId));
            rtpStreamIndexPlus = rtpStreamIndex;
            return rtpStreamId;
        }
        #endregion

        #region ProcessReceiveEncodings

        /// <summary>
        /// Writes receive rid lines for encodings that have an RTP stream ID, up to
        /// MaxReceiveEncodings when that is positive. It adds a receive simulcast line when more
        /// than one encoding is written.
        /// </summary>
        private Error ProcessReceiveEncodings(EncodingInfo[] receiveEncodings, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, bool isOffer, MediaStreamMediaDescriptionRequirements<TFormat> mediaStreamRequirements)
        {
            List<EncodingInfo> encodings = new List<EncodingInfo>();
            int encodingNum = 0;
            foreach (EncodingInfo receiveEncoding in receiveEncodings)
            {
                ++encodingNum;

                // The cap counts kept encodings only, while encodingNum counts all inputs from 1.
                // With a cap of 2 and three encodings that all have IDs, the third is logged as #3
                // and dropped. A cap of 0 or less means no limit.
                if (mediaStreamRequirements.MaxReceiveEncodings > 0 && encodings.Count == mediaStreamRequirements.MaxReceiveEncodings)
                {
                    _log.Warn(String.Format("Discarding receive encoding #{0} ({1}) as it exceeds the max receive encodings limit of {2}.", encodingNum.ToString(), receiveEncoding.ToString(), mediaStreamRequirements.MaxReceiveEncodings.ToString()));
                }
                else
                {
                    // Encodings without RTP Stream ID information would have been filtered during rehydration
                    if (receiveEncoding.RtpStreamId != null)
                    {
                        encodings.Add(receiveEncoding);
                    }
                }
            }

            // Rid lines follow the input order of the kept encodings.
            foreach (EncodingInfo receiveEncoding in encodings)
            {
                if (receiveEncoding.RtpStreamId == null)
                {
                    if (isOffer)
                    {
                        return new Error(ErrorCode.LocalDescriptionError, new Exception("Receive encoding in renegotiated offer is missing RTP stream ID."));
                    }
                    else
                    {
                        return new Error(ErrorCode.LocalDescriptionError, new Exception("Receive encoding in answer is missing RTP stream ID."));
                    }
                }

                AddReceiverRidEncoding(receiveEncoding, sdpMediaDescription, isOffer);
            }

            // A single kept encoding gets a rid line but no simulcast line.
            if (encodings.Count > 1)
            {
                AddReceiverRidSimulcast(encodings.ToArray(), sdpMediaDescription, mediaStreamRequirements.SimulcastDraftVersion);
            }

            return null;
        }
        #endregion

        #region ProcessSendEncodings

        /// <summary>
        /// Zero send encodings writes nothing, one takes the single path, and more than one
        /// requires a simulcast mode.
        /// </summary>
        private Error ProcessSendEncodings(EncodingInfo[] sendEncodings, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, bool isOffer, MediaStreamMediaDescriptionRequirements<TFormat> mediaStreamRequirements)
        {
            if (sendEncodings.Length == 0)
            {
                return null;
            }
            else if (sendEncodings.Length == 1)
            {
                return ProcessSingleSendEncoding(sendEncodings[0], sdpMediaDescription, isOffer, mediaStreamRequirements);
            }
            else // > 1
            {
                return ProcessMultipleSendEncodings(sendEncodings, sdpMediaDescription, isOffer, mediaStreamRequirements);
            }
        }
        #endregion

        #region ProcessSingleSendEncoding

        /// <summary>
        /// Writes a send rid line only if the encoding has an ID. It then always writes the CNAME
        /// and msid ssrc lines and the encoding's own ssrc restriction lines.
        /// </summary>
        private Error ProcessSingleSendEncoding(EncodingInfo sendEncoding, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, bool isOffer, MediaStreamMediaDescriptionRequirements<TFormat> mediaStreamRequirements)
        {
            long synchronizationSource = sendEncoding.SynchronizationSource;

            if (sendEncoding.RtpStreamId != null)
            {
                AddSenderRidEncoding(sendEncoding, sdpMediaDescription, isOffer);
            }

            AddSenderSynchronizationSource(synchronizationSource, sdpMediaDescription, mediaStreamRequirements);
            AddSenderSynchronizationSourceEncoding(sendEncoding, sdpMediaDescription);

            return null;
        }
        #endregion

        #region ProcessMultipleSendEncodings

        /// <summary>
        /// A Disabled or unrecognized mode is an error and writes nothing.
        /// </summary>
        private Error ProcessMultipleSendEncodings(EncodingInfo[] sendEncodings, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, bool isOffer, MediaStreamMediaDescriptionRequirements<TFormat> mediaStreamRequirements)
        {
            SimulcastMode simulcastMode = mediaStreamRequirements.SimulcastMode;

            if (simulcastMode == SimulcastMode.Disabled)
            {
                return new Error(ErrorCode.LocalDescriptionError, new Exception("Multiple send encodings were specified, but the SimulcastMode is Disabled. Choose a different SimulcastMode for the stream or reduce the number of encodings to one."));
            }
            else if (simulcastMode == SimulcastMode.RtpStreamId)
            {
                return ProcessRidSimulcast(sendEncodings, sdpMediaDescription, isOffer, mediaStreamRequirements);
            }
            else if (simulcastMode == SimulcastMode.SynchronizationSource)
            {
                return ProcessSsrcSimulcast(sendEncodings, sdpMediaDescription, isOffer, mediaStreamRequirements);
            }
            else
            {
                return new Error(ErrorCode.LocalDescriptionError, new Exception(String.Format("Multiple send encodings were specified, but the SimulcastMode '{0}' was not recognized.", simulcastMode.ToString())));
            }
        }
        #endregion

        #region ProcessRidSimulcast

        /// <summary>
        /// Each encoding must carry an ID. The first missing one returns an error, leaving in the
        /// description the rid lines already added for earlier encodings.
        /// </summary>
        private Error ProcessRidSimulcast(EncodingInfo[] sendEncodings, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, bool isOffer, MediaStreamMediaDescriptionRequirements<TFormat> mediaStreamRequirements)
        {
            foreach(EncodingInfo sendEncoding in sendEncodings)
            {
                if (sendEncoding.RtpStreamId == null)
                {
                    if (isOffer)
                    {
                        return new Error(ErrorCode.LocalDescriptionError, new Exception("Send encoding in renegotiated offer is missing RTP stream ID."));
                    }
                    else
                    {
                        return new Error(ErrorCode.LocalDescriptionError, new Exception("Send encoding in answer is missing RTP stream ID."));
                    }
                }

                AddSenderRidEncoding(sendEncoding, sdpMediaDescription, isOffer);
            }

            // The simulcast list follows the order of sendEncodings.
            AddSenderRidSimulcast(sendEncodings, sdpMediaDescription, mediaStreamRequirements.SimulcastDraftVersion);

            foreach (EncodingInfo sendEncoding in sendEncodings)
            {
                // These SSRCs are recorded directly, because RID simulcast writes no ssrc
                // attributes for them.
                _LocalSynchronizationSources.Add(sendEncoding.SynchronizationSource);
            }

            return null;
        }
        #endregion

        #region ProcessSsrcSimulcast

        /// <summary>
        /// Writes the CNAME, msid and restriction lines for every encoding, then one SIM
        /// ssrc-group; this path returns no error.
        /// </summary>
        private Error ProcessSsrcSimulcast(EncodingInfo[] sendEncodings, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, bool isOffer, MediaStreamMediaDescriptionRequirements<TFormat> mediaStreamRequirements)
        {
            long[] synchronizationSources = new long[sendEncodings.Length];
            for (int e = 0; e < sendEncodings.Length; e++)
            {
                EncodingInfo sendEncoding = sendEncodings[e];
                long encodingSynchronizationSource = sendEncoding.SynchronizationSource;
                synchronizationSources[e] = encodingSynchronizationSource;

                AddSenderSynchronizationSource(encodingSynchronizationSource, sdpMediaDescription, mediaStreamRequirements);
                AddSenderSynchronizationSourceEncoding(sendEncoding, sdpMediaDescription);
            }
            // SSRCs 111, 222 and 333 give a SIM group listing them in that order.
            AddSenderSynchronizationSourceSimulcast(synchronizationSources, sdpMediaDescription);

            return null;
        }
        #endregion

        #region AddSenderSynchronizationSource

        /// <summary>
        /// Writes two lines per SSRC: CNAME with the canonical name, and msid with "mediaId
        /// trackId". Media ID "m" and track ID "t" give "m t"; a null part is formatted as empty
        /// text.
        /// </summary>
        private void AddSenderSynchronizationSource(long synchronizationSource, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, MediaStreamMediaDescriptionRequirements<TFormat> mediaStreamRequirements)
        {
            string canonicalName = mediaStreamRequirements.CanonicalName;
            string localDescriptionMediaId = mediaStreamRequirements.LocalDescriptionMediaId;
            string localDescriptionTrackId = mediaStreamRequirements.LocalDescriptionTrackId;
            sdpMediaDescription.AddMediaAttribute(new VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute(synchronizationSource, VALMEBEX.IceLink.Sdp.Rtp.SsrcAttributeName.CName, canonicalName));
            sdpMediaDescription.AddMediaAttribute(new VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute(synchronizationSource, VALMEBEX.IceLink.Sdp.Rtp.SsrcAttributeName.MediaStreamId,
                String.Format("{0} {1}", localDescriptionMediaId, localDescriptionTrackId)));
        }
        #endregion

        #region AddSenderSynchronizationSourceEncoding

        private void AddSenderSynchronizationSourceEncoding(EncodingInfo sendEncoding, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription)
        {
            // The encoding's restriction attributes are added as they are, after the CNAME and
            // msid lines.
            foreach (VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute restrictionAttribute in sendEncoding.SdpSsrcRestrictionAttributes)
            {
                sdpMediaDescription.AddMediaAttribute(restrictionAttribute);
            }
        }
        #endregion

        #region AddSenderSynchronizationSourceSimulcast

        private void AddSenderSynchronizationSourceSimulcast(long[] synchronizationSources, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription)
        {
            sdpMediaDescription.AddMediaAttribute(new VALMEBEX.IceLink.Sdp.Rtp.SsrcGroupAttribute("SIM", synchronizationSources));
        }
        #endregion

        #region AddSenderRidEncoding

        private void AddSenderRidEncoding(EncodingInfo sendEncoding, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, bool isOffer)
        {
            AddRidEncoding(sendEncoding, sdpMediaDescription, VALMEBEX.IceLink.Sdp.Rtp.RidDirection.Send, isOffer);
        }
        #endregion

        #region AddSenderRidSimulcast

        private void AddSenderRidSimulcast(EncodingInfo[] sendEncodings, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, int draftVersion)
        {
            AddRidSimulcast(sendEncodings, sdpMediaDescription, VALMEBEX.IceLink.Sdp.Rtp.SimulcastDirection.Send, draftVersion);
        }
        #endregion

        #region AddReceiverRidEncoding

        private void AddReceiverRidEncoding(EncodingInfo receiveEncoding, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, bool isOffer)
        {
            AddRidEncoding(receiveEncoding, sdpMediaDescription, VALMEBEX.IceLink.Sdp.Rtp.RidDirection.Receive, isOffer);
        }
        #endregion

        #region AddReceiverRidSimulcast

        private void AddReceiverRidSimulcast(EncodingInfo[] receiveEncodings, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, int draftVersion)
        {
            AddRidSimulcast(receiveEncodings, sdpMediaDescription, VALMEBEX.IceLink.Sdp.Rtp.SimulcastDirection.Receive, draftVersion);
        }
        #endregion

        #region AddRidEncoding

        private void AddRidEncoding(EncodingInfo encoding, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, string direction, bool isOffer)
        {
            // The rid line is produced by the encoding itself for the given send or receive
            // direction.
            sdpMediaDescription.AddMediaAttribute(encoding.ToSdpRidAttribute(direction));
        }
        #endregion

        #region AddRidSimulcast

        /// <summary>
        /// Builds one simulcast attribute from each encoding's simulcast stream, in order, tagged
        /// with the direction and the draft version.
        /// </summary>
        private void AddRidSimulcast(EncodingInfo[] encodings, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, string direction, int draftVersion)
        {
            VALMEBEX.IceLink.Sdp.Rtp.SimulcastStream[] simulcastStreams = new VALMEBEX.IceLink.Sdp.Rtp.SimulcastStream[encodings.Length];
            for (int i = 0; i < encodings.Length; i++)
            {
                simulcastStreams[i] = encodings[i].SdpSimulcastStream;
            }

            sdpMediaDescription.AddMediaAttribute(new VALMEBEX.IceLink.Sdp.Rtp.SimulcastAttribute(new VALMEBEX.IceLink.Sdp.Rtp.SimulcastStreamDescription(direction, simulcastStreams))
            {
                DraftVersion = draftVersion
            });
        }
        #endregion

        #region ObtainRtpExtMapAttributes

        /// <summary>
        /// Turns registry entries into extmap attributes for a created description, fitting each
        /// entry's direction to the stream's direction.
        /// </summary>
        private VALMEBEX.IceLink.Sdp.Attribute[] ObtainRtpExtMapAttributes(VALMEBEX.IceLink.Rtp.HeaderExtensionRegistry registry, StreamDirection streamDirection)
        {
            VALMEBEX.IceLink.Rtp.HeaderExtensionRegistryElement[] entries = registry.ObtainRegisteredEntries();
            List<VALMEBEX.IceLink.Sdp.Attribute> result = new List<VALMEBEX.IceLink.Sdp.Attribute>();

            foreach (VALMEBEX.IceLink.Rtp.HeaderExtensionRegistryElement entry in entries)
            {
                VALMEBEX.IceLink.Sdp.Attribute extMapAtt = null;
                StreamDirection elementDirection = entry.Direction;

                // When the entry's direction matches the stream's, it is written unchanged.
                if (streamDirection == elementDirection)
                {
                    extMapAtt = new VALMEBEX.IceLink.Sdp.Rtp.ExtMapAttribute(entry.Id, entry.Uri, elementDirection);
                }
                else
                {
                    // Convert SendReceive > <Local>
                    if (streamDirection == StreamDirection.ReceiveOnly)
                    {
                        // For a receive-only stream, a two-way entry is narrowed to recvonly and a
                        // send-only entry is dropped through Unset. For example, a SendOnly entry
                        // on a ReceiveOnly stream yields no attribute.
                        if (elementDirection == StreamDirection.SendReceive)
                        {
                            elementDirection = streamDirection;
                        }
                        else if (elementDirection == StreamDirection.SendOnly)
                        {
                            elementDirection = StreamDirection.Unset;
                        }
                    }
                    else if (streamDirection == StreamDirection.SendOnly)
                    {
                        // The mirror case for a send-only stream: two-way becomes sendonly and a
                        // receive-only entry is dropped.
                        if (elementDirection == StreamDirection.SendReceive)
                        {
                            elementDirection = streamDirection;
                        }
                        else if (elementDirection == StreamDirection.ReceiveOnly)
                        {
                            elementDirection = StreamDirection.Unset;
                        }
                    }

                    // Other combinations keep the entry's own direction; for example, a SendOnly
                    // entry on a SendReceive stream is written as sendonly.
                    if (elementDirection != StreamDirection.Unset)
                    {
                        extMapAtt = new VALMEBEX.IceLink.Sdp.Rtp.ExtMapAttribute(entry.Id, entry.Uri, elementDirection);
                    }
                }

                // Only keep an attribute that was built and whose direction is not Inactive
                if (extMapAtt != null && elementDirection != StreamDirection.Inactive)
                {
                    result.Add(extMapAtt);
                }
            }

            return result.ToArray();
        }
        #endregion
    }
}
