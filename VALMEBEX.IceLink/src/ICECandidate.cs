/*
 * Holds the state shared by every ICE candidate: its transport address, the component and media
 * stream it belongs to, the credentials and role used to build connectivity checks, and the
 * callbacks an owner wires in to receive STUN traffic, data and pair events.
 * UpdateFromBaseCandidate copies in the base address. SetPriority and Foundation read that copied
 * address, so it should run before they are used. Priorities come either from SetPriority or from
 * a parsed SDP attribute. ToSDPCandidateAttribute and FromSDPCandidateAttribute convert between
 * candidates and SDP candidate lines, picking the concrete UDP subclass by candidate type.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal abstract class ICECandidate :
        TransportAddress
    {
        /// <summary>
        /// Subclasses return the server the candidate was obtained through, or null; Foundation
        /// hashes this address, using "-" in its place when it is null.
        /// </summary>
        public abstract TransportAddress GetServerAddress();

        #region Constructors

        /// <summary>
        /// Only the address, component and stream are fixed here; role, credentials, priority, base
        /// and callbacks are assigned afterwards through their setters.
        /// </summary>
        public ICECandidate
        (
            string ipAddress,
            int port,
            int componentId,
            string sdpMediaType,
            int mediaStreamIndex
        ) : base(ipAddress, port)
        {
            ComponentId = componentId;
            SdpMediaType = sdpMediaType;
            MediaStreamIndex = mediaStreamIndex;
        }

        #endregion

        #region Properties

        internal int ComponentId { get; private set; }

        internal string SdpMediaType { get; private set; }

        internal int MediaStreamIndex { get; private set; }

        /// <summary>
        /// Together with TieBreaker, decides which role attribute
        /// ICECandidatePair.CreateBindingRequest adds when this is a pair's local candidate.
        /// </summary>
        internal ICEAgentRole Role { get; set; }

        internal string Cname { get; set; }

        /// <summary>
        /// On a pair's remote candidate, Username forms the first half of the binding request
        /// username and Password derives the integrity key; a null in either makes
        /// CreateBindingRequest return null.
        /// </summary>
        internal string Username { get; set; }

        internal string Password { get; set; }

        internal long TieBreaker { get; set; }

        /// <summary>
        /// When true, ICECandidatePair.StartKeepAlive refuses to start a keep-alive thread for
        /// pairs using this as the local candidate.
        /// </summary>
        internal bool DisableKeepAliveThread { get; set; }

        /// <summary>
        /// Checked by the pair's relay failure handlers so refresh and permission failures during
        /// shutdown do not raise OnRelayFailure.
        /// </summary>
        internal bool Closing { get; set; }

        internal DoubleFunction<string, int, ICECandidate> FindMatchingLocalCandidate { get; set; }

        internal SingleFunction<ICECandidatePair, ICECandidatePair> FindMatchingCandidatePair { get; set; }

        internal SingleAction<ICECandidatePair> OnValidPairFound { get; set; }

        internal EmptyAction OnNominatedPairFound { get; set; }

        internal SingleAction<ICECandidatePair> OnRelayFailure { get; set; }

        internal SingleAction<ICESendRequestArgs> OnSendRequest { get; set; }

        internal SingleAction<ICESendResponseArgs> OnSendResponse { get; set; }

        internal Action4<STUNMessage, ICECandidate, TransportAddress, bool> OnSTUNRequest { get; set; }

        internal Action3<STUNMessage, ICECandidate, TransportAddress> OnSTUNResponse { get; set; }

        internal Action3<byte[], ICECandidate, TransportAddress> OnData { get; set; }

        internal SingleAction<ICECandidate> OnLearnedCandidate { get; set; }

        /// <summary>
        /// These three stay null or zero until UpdateFromBaseCandidate copies them in.
        /// </summary>
        public string BaseCandidateIPAddress { get; private set; }

        public int BaseCandidatePort { get; private set; }

        public string BaseCandidateString { get; private set; }

        public void UpdateFromBaseCandidate
        (
            ICECandidate baseCandidate
        )
        {
            // A null base is ignored and leaves earlier values in place; the base's ToString is
            // captured as text now, so later changes to the base are not reflected.
            if (baseCandidate != null)
            {
                BaseCandidateIPAddress = baseCandidate.IPAddress;
                BaseCandidatePort = baseCandidate.Port;
                BaseCandidateString = baseCandidate.ToString();
            }
        }

        public long Priority { get; set; }

        /// <summary>
        /// Recomputed on every read: candidates with the same type, base IP and server address
        /// produce the same MD5 hex string and so share a foundation.
        /// </summary>
        public string Foundation
        {
            get
            {
                TransportAddress serverAddress = GetServerAddress();
                string foundationString = string.Format("{0}|{1}|{2}", SDPCandidateType.GetCandidateTypeForCandidate(this), BaseCandidateIPAddress, serverAddress != null ? serverAddress.ToString() : "-");
                byte[] foundationHash = Crypto.GetMd5Hash(foundationString);
                return BitAssistant.GetHexString(foundationHash);
            }
        }

        public string RedundancyKey
        {
            get
            {
                return string.Format("{0}:{1} BASE {2}:{3}", IPAddress, Port.ToString(), BaseCandidateIPAddress, BaseCandidatePort.ToString());
            }
        }

        /// <summary>
        /// Invokes whatever OnLearnedCandidate handler was assigned, on the calling thread.
        /// </summary>
        public void RaiseLearnedCandidate(ICECandidate candidate)
        {
            OnLearnedCandidate(candidate);
        }

        #endregion

        #region Methods

        public override string ToString()
        {
            string candidateType = null;
            try
            {
                candidateType = SDPCandidateType.GetCandidateTypeForCandidate(this);
                // Maps SDP types to log labels: host becomes private, relay stays relay, and any
                // other type becomes public; if the type lookup throws, the label is Unknown
                // instead of failing ToString.
                if (candidateType == "host")
                {
                    candidateType = "private";
                }
                else if (candidateType != "relay")
                {
                    candidateType = "public";
                }
            }
            catch (Exception)
            {
                candidateType = "Unknown";
            }

            return string.Format("{0} ({1}, priority {2})", base.ToString(), candidateType, Priority.ToString());
        }

        public void SetPriority
        (
            byte typePreference,
            int localPreference
        )
        {
            // A candidate with no base yet counts as private. Preferences above 50 lose 36 for a
            // public base, and preferences of 50 or less gain 36 for a private base: 126 with a
            // public base becomes 90, and 40 with a private base becomes 76.
            bool isPrivate = (BaseCandidateIPAddress == null) ? true : IsPrivate(BaseCandidateIPAddress);
            if (typePreference > 50)
            {
                if (!isPrivate)
                {
                    typePreference -= 36;
                }
            }
            else if (isPrivate)
            {
                typePreference += 36;
            }

            Priority = CalculatePriority(typePreference, localPreference, ComponentId);
        }

        public static long CalculatePriority
        (
            byte typePreference,
            int localPreference,
            int componentId
        )
        {
            if (typePreference > 126 || typePreference < 0)
            {
                throw new Exception("typePreference must be an integer from 0 to 126 inclusive.");
            }

            // Keeping componentId within 1 to 256 keeps the last term, 256 minus componentId,
            // between 0 and 255.
            if (componentId < 1 || componentId > 256)
            {
                throw new Exception("componentId must be an integer from 1 to 256 inclusive.");
            }

            // Type preference fills the top bits, local preference the middle bits, and 256 minus
            // the component the low byte. For example, type 126, local 65535 and component 1 give
            // 2113929216 + 16776960 + 255 = 2130706431. The sum is formed in int before widening,
            // so a result that comes out negative is returned as 0.
            long priority = (long)((0x1000000 * typePreference) + (0x100 * localPreference) + (0x100 - componentId));
            if (priority >= 0)
            {
                return priority;
            }
            else
            {
                return 0;
            }
        }

        public SDPCandidateAttribute ToSDPCandidateAttribute()
        {
            return ToSDPCandidateAttribute(this);
        }

        public static SDPCandidateAttribute ToSDPCandidateAttribute
        (
            ICECandidate candidate
        )
        {
            string candidateType = SDPCandidateType.GetCandidateTypeForCandidate(candidate);

            string relatedAddress = null;
            int relatedPort = 0;
            // Reflexive candidates report their base as the related address. Relayed ones report
            // the mapped address, which requires the candidate to be an ICEUdpRelayedCandidate.
            // Host candidates keep a null address and port 0.
            if (candidateType == SDPCandidateType.ServerReflexive || candidateType == SDPCandidateType.PeerReflexive)
            {
                relatedAddress = candidate.BaseCandidateIPAddress;
                relatedPort = candidate.BaseCandidatePort;
            }
            else if (candidateType == SDPCandidateType.Relayed)
            {
                TransportAddress mappedAddress = ((ICEUdpRelayedCandidate)candidate).MappedAddress;
                relatedAddress = mappedAddress.IPAddress;
                relatedPort = mappedAddress.Port;
            }

            return new SDPCandidateAttribute(
                candidate.Foundation,
                candidate.ComponentId,
                candidate.Priority,
                candidate.IPAddress,
                candidate.Port,
                candidateType,
                relatedAddress,
                relatedPort
            );
        }

        public static ICECandidate FromSDPCandidateAttribute
        (
            SDPCandidateAttribute candidateAttribute,
            ICEComponent component
        )
        {
            ICECandidate retVal = null;

            // Candidates parsed from SDP are always built as UDP subclasses carrying the given
            // component's id, media type and stream index.
            if (candidateAttribute.CandidateType == SDPCandidateType.Host)
            {
                retVal = new ICEUdpHostCandidate(candidateAttribute.ConnectionAddress, candidateAttribute.Port, component.Id, component.SdpMediaType, component.MediaStreamIndex);
            }
            else if (candidateAttribute.CandidateType == SDPCandidateType.ServerReflexive)
            {
                retVal = new ICEUdpServerReflexiveCandidate(candidateAttribute.ConnectionAddress, candidateAttribute.Port, component.Id, component.SdpMediaType, component.MediaStreamIndex, new ICEUdpHostCandidate(candidateAttribute.RelatedAddress, candidateAttribute.RelatedPort, component.Id, component.SdpMediaType, component.MediaStreamIndex), new TransportAddress("127.0.0.1", 3478));
            }
            else if (candidateAttribute.CandidateType == SDPCandidateType.PeerReflexive)
            {
                retVal = new ICEUdpPeerReflexiveCandidate(candidateAttribute.ConnectionAddress, candidateAttribute.Port, component.Id, component.SdpMediaType, component.MediaStreamIndex, new ICEUdpHostCandidate(candidateAttribute.RelatedAddress, candidateAttribute.RelatedPort, component.Id, component.SdpMediaType, component.MediaStreamIndex));
            }
            else if (candidateAttribute.CandidateType == SDPCandidateType.Relayed)
            {
                retVal = new ICEUdpRelayedCandidate(candidateAttribute.ConnectionAddress, candidateAttribute.Port, component.Id, component.SdpMediaType, component.MediaStreamIndex, null, new TransportAddress(candidateAttribute.RelatedAddress, candidateAttribute.RelatedPort), new TransportAddress("127.0.0.1", 3478), 0, null, null, null, null);
            }
            else
            {
                // Any other candidate type string throws, so callers must be ready for an
                // exception on unsupported lines.
                throw new Exception("Only host, server reflexive, peer reflexive, and relayed candidates are supported by ICE.");
            }

            // Priority is taken as given from the SDP line rather than computed through
            // SetPriority.
            retVal.Priority = candidateAttribute.Priority;
            return retVal;
        }

        public Candidate ToCandidate()
        {
            // Serializes the SDP attribute to text and pairs it with this candidate's media stream
            // index.
            var candidate = new Candidate
            {
                SdpMediaIndex = MediaStreamIndex,
                SdpCandidateAttribute = ToSDPCandidateAttribute().ToString()
            };
            return candidate;
        }

        #endregion
    }
}
