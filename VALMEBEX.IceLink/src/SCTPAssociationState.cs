/*
 * Holds the changing record of one SCTP association: verification tags, TSN counters, receive
 * windows, congestion and retransmission values, channels, and the key used to sign state cookies.
 * Three constructors build it from known tag and peer values, from channel counts and a window
 * alone, or from a received SCTPStateCookie. ResetAssociationState restores the SACK and
 * retransmission timing after channel-count construction and after
 * ImportSCTPAssociationStateArgsParameters copies another record in. GetNewCookie packs the
 * current tags, window, TSN and channel count into a cookie signed with the stored key.
 */
using System;
using System.Security.Cryptography;

namespace VALMEBEX.IceLink
{
    internal class SCTPAssociationState
    {
        // SCTP Association for initiator side
        public SCTPAssociationState(long myVerificationTag, long peerVerificationTag, long peerRWND, long lastReceivedTSNFromPeer, int numOutboundChannels, byte[] secretKey)
        {
            MyVerificationTag = myVerificationTag;
            PeerVerificationTag = peerVerificationTag;
            PeerRWND = peerRWND;
            NextTSNToSend = myVerificationTag;
            GreatestReceivedTSN = lastReceivedTSNFromPeer;
            // The channel count fixed here is the count GetNewCookie later writes into a cookie.
            OutboundChannels = new SCTPChannels(numOutboundChannels);
            // secretKey may be null, as with the cookie constructor; GetNewCookie then returns
            // null.
            SecretKeyForSCTPCookie = secretKey;
        }

        //  SCTP association for responder. No knowledge about peer. 
        public SCTPAssociationState(int oc, int ic, long a_rwnd)
        {
            MyVerificationTag = 0;
            // Starts in State 1 with own tag 0; peer tags and TSNs stay at their defaults until a
            // record is imported.
            State = 1;
            OutboundChannels = new SCTPChannels(oc);
            InboundChannels = new SCTPChannels(ic);
            InitRetransmitsRemaining = 6000;
            ARWND = a_rwnd;
            // Each association gets its own fresh 10-byte random key, filled by the platform
            // cryptographic generator, which is disposed straight after.
            SecretKeyForSCTPCookie = new byte[10];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(SecretKeyForSCTPCookie);
            }
            ResetAssociationState();
        }

        /// <summary>
        /// Rebuilds the record from the cookie's fields but passes no secret key, so this instance
        /// cannot sign a new cookie itself.
        /// </summary>
        public SCTPAssociationState(SCTPStateCookie cookie)
            : this(cookie.MyVerificationTag, cookie.PeerVerificationTag, cookie.PeerRWND, cookie.LastReceivedTSNFromPeer, cookie.NumberOfOutboundChannels, null)
        {
        }


        #region Supported Extensions

        public SCTPDynamicAddressReconfigurationSupportParameters SCTPDynamicAddressReconfigurationSupport { get; set; }

        public SCTPAuthenticatedChunksParameters AuthenticatedChunksSupport { get; set; }

        public SCTPPartialReliabilitySupportParameters PartialReliabilitySupport { get; set; }

        #endregion

        #region Public properties

        public EmptyAction OnAssociationInitiationSuccess { get; set; }

        public EmptyAction OnAssociationInitiationFailure { get; set; }

        public bool ExtraPacketInFlight { get; set; }

        public int InitRetransmitsRemaining { get; set; }

        public long MyVerificationTag { get; set; }

        public long PeerVerificationTag { get; set; }

        public int State { get; set; }

        public int OverallErrorCount { get; set; }

        public int OverallErrorThreshold { get; set; }

        // SCTP receiver window offered by peer.
        public long PeerRWND { get; set; }

        public long ARWND { get; set; }

        public long NextTSNToSend { get; set; }

        public long GreatestReceivedTSN { get; set; }

        public long GreatestCumulativeTSNReceived { get; set; }

        public SCTPSackChunk SACKOnReceivedDATA { get; set; }

        public int SACKCounter { get; set; }

        internal SCTPChannels InboundChannels { get; set; }

        internal SCTPChannels OutboundChannels { get; set; }

        public int AssociationPMTU { get; set; }

        public long CWND { get; set; }

        public long MaximumStaticCWND { get; set; }

        public long SSThresh { get; set; }

        public long RTO { get; set; }

        public long SRTT { get; set; }

        public long RTTVAR { get; set; }

        public long PartialBytesACKed { get; set; }

        public int RTOPending { get; set; }

        public System.DateTime LastSentTime { get; set; }

        public long EarliestAllowedSACKSendTime { get; set; }

        public long EarliestAllowedRetransmissionTime { get; set; }

        internal bool DontHaltSctpSendLoop { get; set; }

        public SCTPSackChunk FreshestReceivedSACK { get; set; }

        /// <summary>
        /// Static, so one value is shared by every association in the process.
        /// </summary>
        public static bool ProcessIncomingSACK { get; set; }


        public byte[] SecretKeyForSCTPCookie { get; private set; }

        #endregion

        #region Copying

        /// <summary>
        /// Net effect: SACKCounter 0, SACK sending allowed from the current millisecond timestamp,
        /// no retransmission time set (-1), no extra packet in flight, and RTO 1000.
        /// </summary>
        public void ResetAssociationState()
        {
            SACKCounter = 2;
            EarliestAllowedSACKSendTime = SCTPAuxilary.GetCurrentTimestampInMilliSeconds();
            EarliestAllowedRetransmissionTime = -1;
            ExtraPacketInFlight = false;
            SACKCounter = 0;
            RTO = 1000;
        }

        /// <summary>
        /// Copies the tags, the peer window and the TSN state from tcb;
        /// GreatestCumulativeTSNReceived takes tcb's greatest received TSN. OutboundChannels
        /// becomes the same object as tcb's, while InboundChannels and the secret key stay this
        /// instance's own.
        /// </summary>
        public void ImportSCTPAssociationStateArgsParameters(SCTPAssociationState tcb)
        {
            MyVerificationTag = tcb.MyVerificationTag;
            PeerVerificationTag = tcb.PeerVerificationTag;
            PeerRWND = tcb.PeerRWND;
            NextTSNToSend = tcb.NextTSNToSend;
            GreatestReceivedTSN = tcb.GreatestReceivedTSN;
            GreatestCumulativeTSNReceived = tcb.GreatestReceivedTSN;
            OutboundChannels = tcb.OutboundChannels;
            ResetAssociationState();
        }

        public SCTPStateCookie GetNewCookie()
        {
            // Without a key, as after the cookie constructor, the error is logged and null is
            // returned, so callers must handle null.
            if (SecretKeyForSCTPCookie != null)
            {
                // The cookie also carries the current millisecond timestamp, and the secret key is
                // passed in for signing.
                SCTPStateCookie cookie = new SCTPStateCookie(MyVerificationTag,
                                                             PeerVerificationTag,
                                                             PeerRWND,
                                                             GreatestReceivedTSN,
                                                             OutboundChannels.Count,
                                                             SCTPAuxilary.GetCurrentTimestampInMilliSeconds(),
                                                             SecretKeyForSCTPCookie);
                return cookie;
            }
            else
            {
                Log.Error("SCTP: Missing secret key to sign outgoing cookie.");
                return null; // This is an error case.
            }
        }

        #endregion
    }
}
