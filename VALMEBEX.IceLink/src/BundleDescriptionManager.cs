/*
 * Rewrites local SDP descriptions to carry BUNDLE groups under a BundlePolicy, and rebinds the
 * streams' transports once those groups are negotiated. UpdateDescription sends an initial local
 * offer to UpdateLocalOfferDescription, which builds the groups from scratch. In every other case,
 * ExtractBundleGroups maps the reference description's groups onto Stream objects, and
 * UpdateLocalAnswerOrSubsequentOfferDescription mirrors them. ProcessRemoteAnswer checks a remote
 * answer against the local offer, and BundleStreams and MakeMediaBundleOnly copy ICE and DTLS
 * attributes from the tagged m-section into the others. ReassignTransportsAndUpdateProperties then
 * points bundled streams at the tagged stream's core transports. No state is kept between calls;
 * everything lives in the descriptions and streams passed in.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Handles bundle description manipulation and accounting.
    /// </summary>
    internal class BundleDescriptionManager
    {
        /// <summary>
        /// Processes a local offer or answer and updates the local description.
        /// </summary>
        /// <param name="description">The local answer or offer.</param>
        /// <param name="policy">The current bundling policy.</param>
        /// <param name="referenceDescription">The remote offer or answer to complete the negotiation.</param>
        /// <param name="streams">An array of streams attached to a <see cref="Connection">Connection</see>.</param>
        public static void UpdateDescription(SessionDescription description, BundlePolicy policy,
            SessionDescription referenceDescription, Stream[] streams)
        {
            BundleGroup[] remoteBundleGroups = null;

            // Only an offer with no reference description builds groups from nothing. Answers and
            // re-offers copy the groups found in the reference, so on that path
            // referenceDescription must be non-null because ExtractBundleGroups reads its
            // SdpMessage.
            if (description.IsOffer && referenceDescription == null)
            {           
                UpdateLocalOfferDescription(description, policy);  
            }
            else
            {
                // This is null when the reference has no group attribute. The update method treats
                // null as an empty set of groups and then adds no group attributes.
                remoteBundleGroups = ExtractBundleGroups(referenceDescription, streams);
                UpdateLocalAnswerOrSubsequentOfferDescription(description,
                    policy, remoteBundleGroups, description.IsOffer);
            }
        }

        /// <summary>
        /// Based on the <see cref="BundlePolicy">BundlePolicy</see> re-assigns <see cref="Stream">Stream</see>
        /// transports and updates stream properties value based on bundle accounting data of the <see cref="SessionDescription">SessionDescription</see>.
        /// </summary>
        /// <param name="description">The current <see cref="SessionDescription">SessionDescription</see></param>
        /// <param name="streams">An array of <see cref="Stream">Stream</see> instances associated with a <see cref="Connection">Connection</see>.</param>
        /// <param name="isLocal">Flag indicating whether this <see cref="SessionDescription">SessionDescription</see> has been provided from a local peer.</param>
        internal static Pair<Triple<CoreTransport, CoreTransport, IntegerHolder>[], Stream[]> ReassignTransportsAndUpdateProperties(SessionDescription description,
            Stream[] streams, bool isLocal)
        {
            // In each SDP group the first mid is the tagged one. Its stream becomes the default
            // stream whose transports the other members take over.
            VALMEBEX.IceLink.Sdp.BundleGroup[] bundleGroups = description.SdpMessage.BundleGroups;
            List<Stream> bundleStreams = new List<Stream>();
            Stream defaultStream = null;
            List<Triple<CoreTransport, CoreTransport, IntegerHolder>> originalTransports = 
                new List<Triple<CoreTransport, CoreTransport, IntegerHolder>>();
            // This starts as a copy of every stream, and each stream found in any group is removed
            // from it. What remains, the streams outside every group, is returned as the pair's
            // second element.
            List<Stream> consumedStreams = new List<Stream>(streams);
            foreach (VALMEBEX.IceLink.Sdp.BundleGroup bundleGroup in bundleGroups)
            {
                // A group needs at least one mid, because the first one names the tagged
                // m-section.
                string 
                    taggedMid = bundleGroup.Mids[0];
                VALMEBEX.IceLink.Rtp.HeaderExtensionRegistry unifiedHeaderExtensionRegistry = null;
                foreach (Stream stream in streams)
                {
                    // A stream carrying the tagged mid must exist. defaultStream stays null
                    // otherwise, and it is dereferenced right after the stream loop.
                    if (stream.MediaStreamIdentification == taggedMid)
                    {
                        defaultStream = stream;
                    }
                    bool isInBundle = false;
                    // The loop stops at the first matching mid, so a stream is added to
                    // bundleStreams at most once per group.
                    for (int i = 0; !isInBundle && i < bundleGroup.Mids.Length; ++i)
                    {
                        if (stream.MediaStreamIdentification == bundleGroup.Mids[i])
                        {
                            isInBundle = true;
                            bundleStreams.Add(stream);
                            consumedStreams.Remove(stream);
                        } 
                    }
                }

                // The default stream's header extension registry is the target into which the
                // audio and video members' registries are merged below.
                unifiedHeaderExtensionRegistry = defaultStream.CoreTransportRtp.BundleTransport.HeaderExtensionRegistry;
                
                foreach (Stream bundleStream in bundleStreams){
                    // The tagged stream keeps its own transports; only the other members are
                    // rebound.
                    if (bundleStream.MediaStreamIdentification != defaultStream.MediaStreamIdentification)
                    {
                        // In an offer whose group is not bundle-only, members keep their own
                        // transports for now. An answer, or any bundle-only group, rebinds them at
                        // once.
                        if (bundleGroup.BundleOnly || !description.IsOffer)
                        {     
                            // After rebinding, the stream sends over the default stream's
                            // transport, so it takes the default stream's DTLS, SDES and
                            // encryption settings. Application streams keep their own UseSdes.
                            bundleStream.UseDtls = defaultStream.UseDtls;
                            if (bundleStream.Type != StreamType.Application) {
                                bundleStream.UseSdes = defaultStream.UseSdes;
                            }
                            bundleStream.EncryptionModes = defaultStream.EncryptionModes;
                         
                            // Each replaced transport is recorded as a triple of the old
                            // transport, the default stream's RTP transport, and the stream's
                            // index. This lets the caller find and deal with what was displaced.
                            CoreTransport[] originalTransportsPerStream = bundleStream.RedundantCoreTransports;
                            foreach (CoreTransport originalCoreTransport in originalTransportsPerStream)
                            {
                                if (bundleStream.Type == StreamType.Audio || bundleStream.Type == StreamType.Video)
                                {
                                    if (unifiedHeaderExtensionRegistry != null)
                                    {
                                        // For audio and video, the registry of every transport
                                        // this stream owned is unified into the shared registry.
                                        // Extension mappings from all merged streams then live on
                                        // the one bundle transport.
                                        foreach (CoreTransport otherCoreTransport in originalTransportsPerStream)
                                        {
                                            VALMEBEX.IceLink.Rtp.HeaderExtensionRegistry headerExtensionRegistry =
                                                otherCoreTransport.BundleTransport.HeaderExtensionRegistry;
                                            if (headerExtensionRegistry != null)
                                            {
                                                unifiedHeaderExtensionRegistry.Unify(headerExtensionRegistry);
                                            }
                                        }
                                    }
                                }
                                originalTransports.Add(
                                    new Triple<CoreTransport, CoreTransport, IntegerHolder>(originalCoreTransport, 
                                        defaultStream.CoreTransportRtp,
                                        new IntegerHolder(bundleStream.Index)));
                            }
                            // Component 1 candidates are dropped from this stream, since it now
                            // rides on the default stream's transports.
                            bundleStream.EraseLocalCandidatesForComponent(1);
                            bundleStream.Bundled = true;
                            // The core transports must be assigned before the RTP, RTCP and SCTP
                            // bindings below, because those read bundleStream.CoreTransportRtp.
                            // With a different order they would bind the stream's old ICE
                            // transport.
                            bundleStream.CoreTransportRtp = defaultStream.CoreTransportRtp;
                            bundleStream.CoreTransportRtcp = defaultStream.CoreTransportRtcp;
                            bundleStream.CopyLocalParameters(defaultStream);

                            if (bundleStream.Type == StreamType.Audio)
                            {
                                VALMEBEX.IceLink.Rtp.Transport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection> audioRtpTransport = ((AudioStream)bundleStream).RtpTransport;
                                if (audioRtpTransport != null)
                                {
                                    // RTP and RTCP both go over the one shared ICE transport.
                                    audioRtpTransport.RtpTransport = bundleStream.CoreTransportRtp.IceTransport;
                                    audioRtpTransport.RtcpTransport = bundleStream.CoreTransportRtp.IceTransport;
                                }
                            }
                            else if (bundleStream.Type == StreamType.Video)
                            {
                                VALMEBEX.IceLink.Rtp.Transport<VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat, VideoFormatCollection> videoRtpTransport = ((VideoStream)bundleStream).RtpTransport;
                                if (videoRtpTransport != null)
                                {
                                    videoRtpTransport.RtpTransport = bundleStream.CoreTransportRtp.IceTransport;
                                    videoRtpTransport.RtcpTransport = bundleStream.CoreTransportRtp.IceTransport;
                                }
                            }
                            else if (bundleStream.Type == StreamType.Application)
                            {
                                ((DataStream)bundleStream).SctpTransport.InnerTransport = bundleStream.CoreTransportRtp.BundleTransport;
                            }
                        }
                    }
                }

                // Both are reset between groups so the members and the default stream of one group
                // do not carry over into the next.
                bundleStreams.Clear();
                defaultStream = null;
            }

            // Example: streams with mids 0, 1, 2 and one group "0 1" in an answer rebind stream 1
            // onto stream 0. The first array then holds stream 1's old transports, and the second
            // array holds stream 2.
            return new Pair<Triple<CoreTransport, CoreTransport, IntegerHolder>[], Stream[]>(originalTransports.ToArray(), 
                consumedStreams.ToArray());
        }

        /// <summary>
        /// Sets the c= address to the unspecified address of its network type. Network types other
        /// than IP4 and IP6 get the IPv4 form, and a null connectionData leaves nothing to change.
        /// </summary>
        private static void ClearConnectionAddress(VALMEBEX.IceLink.Sdp.ConnectionData connectionData)
        {
            if (connectionData != null)
            {
                if (connectionData.NetworkType == "IP4") connectionData.ConnectionAddress = "0.0.0.0";
                else if (connectionData.NetworkType == "IP6") connectionData.ConnectionAddress = "::";
                else connectionData.ConnectionAddress = "0.0.0.0";
            }
        }

        /// <summary>
        /// Processes a remote answer and makes the necessary adjustments based on the received policy.
        /// </summary>
        /// <param name="localOffer">The locally generated offer as per negotiation.</param>
        /// <param name="remoteAnswer">The remotely generated answer.</param>
        /// <param name="policy">The current bundling policy.</param>
        /// <param name="streams">An array of streams associated with a <see cref="Connection">Connection</see>.</param>
        public static bool ProcessRemoteAnswer(SessionDescription localOffer, SessionDescription remoteAnswer, BundlePolicy policy,
            Stream[] streams)
        {
            // Both descriptions are mapped against the same stream array. ExtractBundleGroups
            // throws if a stream cannot be matched, so any mismatch surfaces here before the
            // policy is checked.
            BundleGroup[] localGroups = ExtractBundleGroups(localOffer, streams);
            BundleGroup[] remoteGroups = ExtractBundleGroups(remoteAnswer, streams);

            // Under MaxBundle only the group count is checked: a remote answer without groups, or
            // with a different count, throws. The local offer is left unchanged.
            if (policy == BundlePolicy.MaxBundle)
            {
                if (remoteGroups == null || remoteGroups.Length != localGroups.Length)
                {
                    throw new Exception("Local bundling policy is MaxBundle, but remote eother does not support bundling or changed the number of bundles.");
                }
                
                return true;
            }
            if (policy == BundlePolicy.Balanced)
            {
                throw new Exception("Balanced bubndling policy is not supported.");
            }

            // Policies other than MaxBundle and Balanced reach this point.
            bool remoteSupportsBundling = remoteGroups != null && remoteGroups.Length > 0;
            if (!remoteSupportsBundling)
            {
                if (localGroups != null && localGroups.Length > 0)
                {
                    Log.Debug("Remote peer indicated it does not support bundling. Bundling will be disabled on this connection.");
                }
                // When the remote answer has no groups, the group attribute is stripped from the
                // local offer so both sides agree that nothing is bundled.
                localOffer.SdpMessage.RemoveSessionAttribute(VALMEBEX.IceLink.Sdp.AttributeType.GroupAttribute);
            }
            else if (localGroups != null && localGroups.Length == remoteGroups.Length)
            {

                // Groups are paired by tagged mid rather than by position. For example, local
                // groups tagged "0" and "2" against remote groups tagged "2" and "0" still pair
                // correctly. A local group without a remote match throws.
                for (int i = 0; i < localGroups.Length; ++i)
                {
                    bool found = false;
                    int j = 0;
                    BundleGroup localGroup = localGroups[i];
                    string mediaStreamIdentification = localGroup.TaggedMSection.MediaStreamIdentification;
                    for (; !found && j < remoteGroups.Length; ++j)
                    {
                        BundleGroup remoteGroup = remoteGroups[j];
                        string remoteMediaStreamIdentification = remoteGroup.TaggedMSection.MediaStreamIdentification;
                        if (mediaStreamIdentification == remoteMediaStreamIdentification)
                        {
                            found = true;
                            BundleStreams(localGroup, remoteGroup, localOffer);
                        }
                    }
                    if (!found)
                    {
                        throw new Exception("Remote peer appears to have mofified tagged m-section for one of th bundle groups. This case is invalid.");
                    }
                }
            }
            else
            {
                throw new Exception("Remote peer modified the number of bundle groups in its answer. Handling this case is not supported.");
            }
            return true;
        }

        /// <summary>
        /// Makes media share the transport of mainBundlingMedia. Its own bundle category attributes
        /// are removed, then the ICE credentials, fingerprint and setup of the main m-section are
        /// added, and its connection address is cleared.
        /// </summary>
        internal static void MakeMediaBundleOnly(VALMEBEX.IceLink.Sdp.MediaDescription media, VALMEBEX.IceLink.Sdp.MediaDescription mainBundlingMedia)
        {
            bool rtcpMultiplexingSupported = false;
            // The rtcp-mux flag comes from the main m-section, except when that m-section is an
            // application one. In that case media keeps its own flag, which is read before the
            // removal below.
            if (mainBundlingMedia.Media.MediaType != "application")
            {
                rtcpMultiplexingSupported = mainBundlingMedia.RtcpMultiplexingSupported;
            }
            else
            {
                rtcpMultiplexingSupported = media.RtcpMultiplexingSupported;
            }
            VALMEBEX.IceLink.Sdp.Ice.UfragAttribute iceUfragAttribute = mainBundlingMedia.IceUfragAttribute;
            VALMEBEX.IceLink.Sdp.Ice.PasswordAttribute icePasswordAttribute = mainBundlingMedia.IcePasswordAttribute;
            VALMEBEX.IceLink.Sdp.Ice.FingerprintAttribute fingerprintAttribute = mainBundlingMedia.FingerprintAttribute;
            VALMEBEX.IceLink.Sdp.SetupAttribute setupAttribute = mainBundlingMedia.SetupAttribute;

            // The values were all captured above before this removal. The flag is only ever set to
            // true afterwards, never cleared.
            media.RemoveBundleCategoryAttributes();
            if (rtcpMultiplexingSupported)
            {
                media.RtcpMultiplexingSupported = true;
            }
            // The ICE ufrag and password are copied only as a pair. If either is missing on the
            // main m-section, neither is added.
            if (iceUfragAttribute != null && icePasswordAttribute != null)
            {
                media.AddMediaAttribute(iceUfragAttribute);
                media.AddMediaAttribute(icePasswordAttribute);
            }
            if (fingerprintAttribute != null)
            {
                media.AddMediaAttribute(fingerprintAttribute);
            }
            if (setupAttribute != null)
            {
                media.AddMediaAttribute(setupAttribute);
            }

            ClearConnectionAddress(media.ConnectionData);
        }

        /// <summary>
        /// Bundles a remote answer to a local offer as per bundling group.
        /// </summary>
        /// <param name="localGroup">One local bundling group.</param>
        /// <param name="remoteGroup">The remote bundling group that maps to the local group.</param>
        /// <param name="localOffer">The local offer session description.</param>
        internal static void BundleStreams(BundleGroup localGroup, BundleGroup remoteGroup,
           SessionDescription localOffer)
        {

            // Every stream of the local group needs a remote stream and a local m-section with the
            // same mid; either one missing throws. mainBundlingMedia ends up as the m-section of
            // the tagged stream in localStreams.
            string taggedMid = localGroup.TaggedMSection.MediaStreamIdentification;
            // Each local group stream is matched to a remote stream by mid. The remote stream is
            // only used for that check.
            Stream[] localStreams = localGroup.Streams;
            Stream[] remoteStreams = remoteGroup.Streams;
            VALMEBEX.IceLink.Sdp.MediaDescription[] bundleMediaDescriptions = localOffer.SdpMessage.MediaDescriptions;
            VALMEBEX.IceLink.Sdp.MediaDescription mainBundlingMedia = null;
            foreach (Stream localStream in localStreams) {
                int remoteStreamIndex = 0;
                Stream remoteStream = null;
                for (; remoteStream == null && remoteStreamIndex < remoteStreams.Length; ++remoteStreamIndex)
                {
                    if (remoteStreams[remoteStreamIndex].MediaStreamIdentification == localStream.MediaStreamIdentification)
                    {
                        remoteStream = remoteStreams[remoteStreamIndex];
                    }
                }
                if (remoteStream == null)
                {
                    throw new Exception("Remote peer appears to have removed streams from a bundle. This case is not supported.");
                }

                int mIndex = 0;
                VALMEBEX.IceLink.Sdp.MediaDescription mediaDescription = null;
                 
                for (; mediaDescription == null && mIndex < bundleMediaDescriptions.Length; ++mIndex)
                {
                    // The mid attribute is dereferenced without a null check, so every m-section
                    // of the offer must carry one.
                    if (bundleMediaDescriptions[mIndex].GetMediaStreamIdentifierAttribute().IdentificationTag == localStream.MediaStreamIdentification)
                    {
                        mediaDescription = bundleMediaDescriptions[mIndex];
                    }
                }

                if (mediaDescription == null)
                {
                    throw new Exception(
                        String.Format("Cannot find a local media description corresponding to stream with mid {0}.", localStream.MediaStreamIdentification));
                }
                if (localStream.MediaStreamIdentification == taggedMid)
                {
                    mainBundlingMedia = mediaDescription;
                }
            }

            // This pass covers every m-section of the offer, not only those of this group. Each
            // one whose mid differs from the tagged mid is made bundle-only against the tagged
            // m-section found above.
            foreach (VALMEBEX.IceLink.Sdp.MediaDescription media in localOffer.SdpMessage.MediaDescriptions)
            {
                string maybeTaggedMid = media.GetMediaStreamIdentifierAttribute().IdentificationTag;
                if (maybeTaggedMid != taggedMid)
                {
                    MakeMediaBundleOnly(media, mainBundlingMedia);
                }
            }
        }

        /// <summary>
        /// Updates a local offer to reflect the local bunding policy.
        /// </summary>
        /// <param name="description">The local offer description.</param>
        /// <param name="policy">The bundling policy in use.</param>
        public static bool UpdateLocalOfferDescription(SessionDescription description, BundlePolicy policy)
        {
            VALMEBEX.IceLink.Sdp.MediaDescription[] mediaDescriptions = description.SdpMessage.MediaDescriptions;
            Dictionary<string, List<string>> bundleGroups =
                new Dictionary<string, List<string>>();
            List<string> bundleGroup = null;

            // Holds the key of the most recently created group. Under MaxBundle and
            // MaxCompatibility only index 0 creates a group, so this is the first m-section's
            // media type.
            string bundleGroupIndex = "";
            for (int i = 0; i < mediaDescriptions.Length; ++i)
            {
                VALMEBEX.IceLink.Sdp.MediaDescription media = mediaDescriptions[i];
                string mediaStreamIdentification = media.GetMediaStreamIdentifierAttribute().IdentificationTag;
                // Example with m-sections audio(0), video(1), audio(2). Under Balanced this gives
                // groups audio [0, 2] and video [1], and m-section 2 becomes bundle-only. Under
                // MaxBundle one group "audio" holds 0, 1 and 2, with 1 and 2 made bundle-only
                // against m-section 0. MaxCompatibility gives the same single group but leaves
                // m-sections 1 and 2 untouched.
                if (i == 0 || policy == BundlePolicy.Balanced)
                {
                    string mediaType = media.Media.MediaType;
                    if (bundleGroups.TryGetValue(mediaType, out bundleGroup))
                    {
                        // A second m-section of the same media type is marked bundle-only with
                        // port 0, its bundle category attributes are removed, and its address is
                        // cleared.
                        media.AddMediaAttribute(new VALMEBEX.IceLink.Sdp.BundleOnlyAttribute());
                        media.Media.TransportPort = 0;
                        media.RemoveBundleCategoryAttributes();
                        ClearConnectionAddress(media.ConnectionData);
                        bundleGroup.Add(mediaStreamIdentification);
                        // The first mid added to a group is its tagged mid.
                        string taggedMid = bundleGroup[0];

                        foreach (VALMEBEX.IceLink.Sdp.MediaDescription bundleMedia in mediaDescriptions)
                        {
                            VALMEBEX.IceLink.Sdp.MediaStreamIdAttribute mediaStreamIdAttribute =
                                bundleMedia.GetMediaStreamIdentifierAttribute();

                            // rtcp-mux is turned on here only when the tagged m-section supports
                            // it.
                            if (mediaStreamIdAttribute != null && mediaStreamIdAttribute.IdentificationTag == taggedMid && bundleMedia.RtcpMultiplexingSupported)
                            {                                
                                media.RtcpMultiplexingSupported = true;                                
                            }
                        }
                    }
                    else
                    {
                        bundleGroup = new List<string>();
                        bundleGroup.Add(mediaStreamIdentification);
                        bundleGroups.Add(mediaType, bundleGroup);
                        bundleGroupIndex = mediaType;
                    }                    
                }
                else if (policy == BundlePolicy.MaxBundle)
                {
                    MakeMediaBundleOnly(media, mediaDescriptions[0]);
                    bundleGroup = bundleGroups[bundleGroupIndex];
                    bundleGroup.Add(mediaStreamIdentification);                    
                }
                else if (policy == BundlePolicy.MaxCompatibility)
                {
                    bundleGroup = bundleGroups[bundleGroupIndex];
                    bundleGroup.Add(mediaStreamIdentification);
                }
                else
                {
                    // Any policy not handled above throws here for every m-section after the
                    // first.
                    throw new Exception(String.Format("Unexpected group bundling policy {0}.",
                        policy.ToString()));
                }
            }
            // One group attribute is added per dictionary entry. The order of the groups follows
            // Dictionary enumeration, which .NET does not specify.
            foreach (var bundleEntry in bundleGroups.Values){
                VALMEBEX.IceLink.Sdp.GroupAttribute bundleGroupAttribute = 
                    new VALMEBEX.IceLink.Sdp.GroupAttribute(VALMEBEX.IceLink.Sdp.GroupSemanticsType.Bundling, bundleEntry.ToArray());
                description.SdpMessage.AddSessionAttribute(bundleGroupAttribute);
            }
            return true;
        }

        /// <summary>
        /// Updates a local answer or subsequent local offer to reflect the remote bundling policy and the current local policy.
        /// </summary>
        /// <param name="description">The current local answer or subsequent local offer description.</param>
        /// <param name="policy">The bundling policy in use.</param>
        /// <param name="remoteGroups">The group or groups extracted from the remote session description.</param>
        /// <param name="offer">Flag indicating whether the current description represents an offer.</param>
        public static bool UpdateLocalAnswerOrSubsequentOfferDescription(SessionDescription description, BundlePolicy policy,
            BundleGroup[] remoteGroups, bool offer)
        {
            // Disabled adds no group attributes. A bundle-only remote group throws, while optional
            // groups are only logged and the description is returned unchanged.
            if (policy == BundlePolicy.Disabled)
            {
                if (remoteGroups != null)
                {
                    foreach (BundleGroup bundleGroup in remoteGroups)
                    {
                        if (bundleGroup.BundleOnly)
                        {
                            if (offer)
                            {
                                throw new Exception("Earlier negotiation indicated non-optional bundling support, but current local bundling policy is set to Disabled.");  
                            }                      
                            else
                            {
                                throw new Exception("Remote peer indicated it requires support for bundling but local bundling policy is set to Disabled.");                                
                            }
                        }
                    }
                    if (offer)
                    {
                        Log.Debug("Earlier negotiation indicated optional support for bundling but local bundling policy is set to Disabled. Bundling will be disabled for this connection.");
                    }
                    else
                    {
                        Log.Debug("Remote peer indicated optional support for bundling but local bundling policy is set to Disabled. Bundling will be disabled for this connection.");
                    }
                }
                return true;
            }
            VALMEBEX.IceLink.Sdp.MediaDescription[] mediaDescriptions = description.SdpMessage.MediaDescriptions;
           
            // A null remoteGroups, meaning the remote side had no groups, skips the loop and adds
            // nothing.
            foreach (BundleGroup remoteGroup in remoteGroups ?? new BundleGroup[0])
            {
                Stream[] groupStreams = remoteGroup.Streams;
                Stream taggedMSection = remoteGroup.TaggedMSection;
                
                // The tagged mid goes first and the rest follow the remote group's stream order.
                // For example, streams with mids "1" and "0" tagged "0" give the mid list "0 1".
                List<string> groupMids = new List<string>();
                groupMids.Add(taggedMSection.MediaStreamIdentification);
                foreach (Stream s in groupStreams)
                {
                    if (s.MediaStreamIdentification != taggedMSection.MediaStreamIdentification)
                    {
                        groupMids.Add(s.MediaStreamIdentification);
                    }
                }
                VALMEBEX.IceLink.Sdp.GroupAttribute groupAttribute = 
                    new VALMEBEX.IceLink.Sdp.GroupAttribute(VALMEBEX.IceLink.Sdp.GroupSemanticsType.Bundling,
                    groupMids.ToArray());
                description.SdpMessage.AddSessionAttribute(groupAttribute);

                foreach (string mid in groupMids)
                {
                    bool found = false;
                    // The search stops at the first m-section with a matching mid.
                    for (int i = 0; !found && i < mediaDescriptions.Length; ++i)
                    {
                        VALMEBEX.IceLink.Sdp.MediaDescription mediaDescription = mediaDescriptions[i];
                        string mediaMid = mediaDescription.GetMediaStreamIdentifierAttribute().IdentificationTag;
                        if (mid == mediaMid)
                        {
                            // Index 0 is always the reference m-section. Every other m-section
                            // whose mid is in the group is made bundle-only against it, including
                            // the tagged one if it is not at index 0.
                            if (i != 0)
                            {
                                MakeMediaBundleOnly(mediaDescription, mediaDescriptions[0]);
                            }
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Extracts bundling groups from a session description.
        /// </summary>
        /// <param name="description">The current session description. This can either be a local offer, local answer, remote offer, or remote answer.</param>
        /// <param name="streams">An array of streams associated with a <see cref="Connection">Connection</see>.</param>
        internal static BundleGroup[] ExtractBundleGroups(SessionDescription description, Stream[] streams)
        {
            VALMEBEX.IceLink.Sdp.BundleGroup[] bundleGroups = description.SdpMessage.BundleGroups;

            // With no group attribute this returns null, but an empty group list gives an empty
            // array. Callers check for both.
            if (bundleGroups == null) return null;
            List<BundleGroup> result = new List<BundleGroup>();

            BundleGroup bundleGroup = null;
            string taggedMid = "";
            string[] mids = null;
            string insertedMid = "";
            foreach (VALMEBEX.IceLink.Sdp.BundleGroup sdpBundleGroup in bundleGroups)
            {
                // The tagged mid comes from the SDP group's tagged m-section, not from its first
                // mid.
                taggedMid = sdpBundleGroup.TaggedMSection.GetMediaStreamIdentifierAttribute().IdentificationTag;
                mids = sdpBundleGroup.Mids;
                bundleGroup = new BundleGroup();

                // Streams are added in the order of the streams array, not the order of the
                // group's mids.
                foreach (Stream stream in streams)
                {
                    bool found = false;
                    int i = 0;
                    // i only advances on a miss, so a match ends the search with i at the matching
                    // mid.
                    while (!found && i < mids.Length)
                    {
                        insertedMid = mids[i];
                        if (stream.MediaStreamIdentification == insertedMid)
                        {
                            found = true;
                            bundleGroup.Add(stream);
                            if (insertedMid == taggedMid)
                            {
                                bundleGroup.TaggedMSection = stream;
                            }

                            // If the SDP group is bundle-only, the resulting group is marked
                            // bundle-only too.
                            if (sdpBundleGroup.BundleOnly)
                            {
                                bundleGroup.BundleOnly = true;
                            }
                        }
                        else
                        {
                            ++i;
                        }
                    }
                    // Every stream in streams must match some mid of this group, or this throws.
                    // The message shows insertedMid, which is the last mid compared rather than
                    // the stream's own mid.
                    if (!found)
                    {
                        throw new Exception(String.Format("Could not find a stream with mid {0}.", insertedMid));
                    }
                }
                result.Add(bundleGroup);
            }
            return result.ToArray();
        }
    }
}
