/*
 * Holds the per-association state of an SCTP endpoint: verification tags, TSN counters, stream
 * collections, congestion and retransmission timing, and the secret used to sign state cookies. A
 * new endpoint is built with its stream counts and receive window, which generates a random cookie
 * secret. GetNewCookie packs the current tags, peer window, greatest received TSN, outbound stream
 * count and current time into a StateCookie signed with that secret. A block rebuilt from a
 * returned cookie gets tags and TSNs but no secret, so ImportTcbParameters copies its negotiated
 * values into an existing block and then calls ResetAssociationState.
 */
using System;
using System.Security.Cryptography;

namespace VALMEBEX.IceLink.Sctp
{
    internal class TransmissionControlBlock
    {
        /// <summary>
        /// 4294967295 is the largest unsigned 32-bit value, so these limits and the tag and TSN
        /// properties are held in long rather than int.
        /// </summary>
        internal const long MaxNumberStreamFormats = 4294967295L;
        public const int MaxDataChunkSize = 950;
        public const int MaxDataPacketPayloadSize = 1050;
        public const int ValidCookieLife = 12000;

        public const long MaxTsn = 4294967295L;
        public const int MaxSsn = 65535;
        public const long MaxInitiateTag = 4294967295L;

        public const long MaxSuggestedCookieLifespanIncrement = 4294967295L;

        public const int InitRetrasmitLifetime = 10000;
        public const int T1InitRetransmissionInterval = 200;

        /// <summary>
        /// These retransmission timeout bounds are in milliseconds: a 3000 start, a 1000 floor and
        /// a 60000 ceiling.
        /// </summary>
        public const int RtoInitial = 3000;
        public const int RtoMin = 1000;
        public const int RtoMax = 60000;

        /// <summary>
        /// Smoothing weights for the round-trip variation and smoothed round-trip estimates, the
        /// usual 1/8 and 1/4.
        /// </summary>
        public const float RtoAlpha = 0.125f;
        public const float RtoBeta = 0.25f;

        public const int MaxAckDelay = 500;

        internal const int AckNewDataPacketCountThreshold = 4;
        public const float ImmediateAckThreshold = 0.4f;
        internal const float CWNDSACKTriggerLimit = 0.9f;

        public const int NumberOfPacketsProcessorYieldThreshold = 25;
        public const int TimeToYield = 1;

        public const int MaxFTSNDelay = 500;
        public const int NumberOfDuplicateTsnsToSkip = 1;

        public DynamicAddressReconfigurationSupportParameters DynamicAddressReconfigurationSupport { get; set; }

        public AuthenticatedChunksParameters AuthenticatedChunksSupport { get; set; }

        public PartialReliabilitySupportParameters PartialReliabilitySupport { get; set; }

        public bool ExtraPacketInFlight { get; set; }

        /// <summary>
        /// Shared by every instance; supplies the buffer that holds the cookie secret.
        /// </summary>
        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(TransmissionControlBlock));

        public long MyVerificationTag { get; set; }

        public long PeerVerificationTag { get; set; }

        public TcbState State { get; set; }

        public int OverallErrorCount { get; set; }

        public int OverallErrorThreshold { get; set; }

        public long PeerReceiverWindowCredit { get; set; }

        public long AdvertisedReceiverWindowCredit { get; set; }

        public long NextTsnToSend { get; set; }

        public bool RemoteLikelyInConnectedState { get; set; }
        public bool CookieAckSent { get; set; }

        public long GreatestReceivedTsn { get; set; }
        public long GreatestCumulativeTsnReceived { get; set; }

        public int SackCounter { get; set; }

        internal StreamCollection InboundStreams { get; set; }
        internal StreamCollection OutboundStreams { get; set; }

        public int AssociationPmtu { get; set; }

        public long CongestionWindow { get; set; }
        public long MaximumStaticCongestionWindow { get; set; }
        public long SsThresh { get; set; }
        public long RetransmissionTimeout { get; set; }
        public long SmoothedRoundTripTime { get; set; }
        public long RoundTripTimeVariation { get; set; }
        public long PartialBytesAcked { get; set; }
        public int RtoPending { get; set; }

        public DateTime LastSentTime { get; set; }

        public long EarliestAllowedSackSendTime { get; set; }

        public ForwardTsnChunk MostRecentOutgoingForwardTsnChunk { get; set; }

        public int NumberOfDuplicateForwardTsnRequests { get; set; }

        public ScheduledItem SendForwardTsnScheduledItem { get; set; }

        public long EarliestAllowedRetransmissionTime { get; set; }

        public SackChunk FreshestReceivedSack { get; set; }

        public DataBuffer SecretKeyForCookie { get; private set; }

        /// <summary>
        /// Clears per-connection flags and timers and restores the initial retransmission timeout,
        /// while leaving tags, TSNs and streams as they are.
        /// </summary>
        public void ResetAssociationState()
        {
            RemoteLikelyInConnectedState = false;
            SackCounter = AckNewDataPacketCountThreshold;

            // Unset marks that no SACK or retransmission is waiting for a send time.
            EarliestAllowedSackSendTime = ScheduledItem.Unset;
            EarliestAllowedRetransmissionTime = ScheduledItem.Unset;

            ExtraPacketInFlight = false;

            SackCounter = 0;
            RetransmissionTimeout = RtoInitial;

            CookieAckSent = false;
        }

        /// <summary>
        /// Fills in only the negotiated values; State, InboundStreams and the window and timer
        /// fields other than the two Unset times keep their defaults.
        /// </summary>
        public TransmissionControlBlock(long myVerificationTag, long peerVerificationTag,
            long peerReceiverWindowCredit, long lastReceivedTsnFromPeer, int numOutboundStreams, DataBuffer secretKey)
        {
            EarliestAllowedSackSendTime = ScheduledItem.Unset;
            EarliestAllowedRetransmissionTime = ScheduledItem.Unset;

            MyVerificationTag = myVerificationTag;
            PeerVerificationTag = peerVerificationTag;
            PeerReceiverWindowCredit = peerReceiverWindowCredit;

            // The first TSN to send starts at the same number as this side's verification tag.
            NextTsnToSend = myVerificationTag;
            GreatestReceivedTsn = lastReceivedTsnFromPeer;

            OutboundStreams = new StreamCollection(numOutboundStreams);

            SecretKeyForCookie = secretKey;

            RemoteLikelyInConnectedState = false;
            CookieAckSent = false;
        }
        /// <summary>
        /// Adopts the tags, TSNs, outbound streams and partial reliability settings of another
        /// block, then resets the per-connection state. OutboundStreams is the same collection
        /// object afterwards, so both blocks share it.
        /// </summary>
        public void ImportTcbParameters(TransmissionControlBlock tcb)
        {
            MyVerificationTag = tcb.MyVerificationTag;
            PeerVerificationTag = tcb.PeerVerificationTag;
            PeerReceiverWindowCredit = tcb.PeerReceiverWindowCredit;
            NextTsnToSend = tcb.NextTsnToSend;
            GreatestReceivedTsn = tcb.GreatestReceivedTsn;
            // The cumulative TSN starts at the source's greatest received TSN, since the source
            // block carries only that value.
            GreatestCumulativeTsnReceived = tcb.GreatestReceivedTsn;
            OutboundStreams = tcb.OutboundStreams;
            PartialReliabilitySupport = tcb.PartialReliabilitySupport;

            ResetAssociationState();
        }

        /// <summary>
        /// Starts a block that has never been opened, with a zero own tag and the advertised
        /// receive window.
        /// </summary>
        public TransmissionControlBlock(int oc, int ic, long a_rwnd)
        {
            MyVerificationTag = 0;
            CookieAckSent = false;
            State = TcbState.ClosedNeverOpened;
            OutboundStreams = new StreamCollection(oc);
            InboundStreams = new StreamCollection(ic);
            AdvertisedReceiverWindowCredit = a_rwnd;

            // The pooled buffer's Data array is filled with cryptographically random bytes and
            // becomes the key that signs outgoing cookies.
            SecretKeyForCookie = _DataBufferPool.Take(10);
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(SecretKeyForCookie.Data);
            }

            ResetAssociationState();
        }

        /// <summary>
        /// The null key means a block built this way cannot sign cookies; GetNewCookie on it logs
        /// an error and returns null.
        /// </summary>
        public TransmissionControlBlock(StateCookie cookie)
            : this(cookie.MyVerificationTag, cookie.PeerVerificationTag, cookie.PeerReceiverWindowCredit,
                   cookie.LastReceivedTsnFromPeer, cookie.NumberOfOutboundStreams, null)
        { }


        /// <summary>
        /// Returns null when no secret key is present, so callers must check the result.
        /// </summary>
        public StateCookie GetNewCookie()
        {
            StateCookie cookie = null;
            if (this.SecretKeyForCookie != null)
            {
                // A missing PartialReliabilitySupport counts as partial reliability not being
                // used.
                var partialReliabilityUsedInThisAssociation = (PartialReliabilitySupport != null) && PartialReliabilitySupport.PartialReliabilityUsedInThisAssociation;
                cookie = new StateCookie(this.MyVerificationTag, this.PeerVerificationTag,
                                         this.PeerReceiverWindowCredit, this.GreatestReceivedTsn,
                                         this.OutboundStreams.Count, Scheduler.GetCurrentTime(),
                                         this.SecretKeyForCookie, partialReliabilityUsedInThisAssociation);
            }
            else
            {
                Log.Error("SCTP: Missing secret key to sign outgoing cookie.");
            }

            return cookie;
        }
    }
}
