using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Used by VALMEBEX.IceLink.Connection to manage its (and its Streams') interaction
    /// with the native SessionDescription building and parsing code.
    /// </summary>
    internal class SessionDescriptionManager : SessionDescriptionManagerBase<Stream, AudioStream, VideoStream, DataStream, DataChannel>
    {
        private static ILog _log = Log.GetLogger(typeof(SessionDescriptionManager));

        private const string _UnicastOriginIP = "127.0.0.1";

        private readonly Dictionary<string, Stream> _Streams = new Dictionary<string, Stream>();
        internal Stream[] StreamsByIndex
        {
            get { return _StreamIndex.ToArray(); }
        }

        protected override Stream[] AudioStreams
        {
            get { return _AudioStreamIndex.ToArray(); }
        }

        protected override Stream[] VideoStreams
        {
            get { return _VideoStreamIndex.ToArray(); }
        }

        protected override Stream[] DataStreams
        {
            get { return _DataStreamIndex.ToArray(); }
        }

        protected override Dictionary<string, Stream> Streams
        {
            get { return _Streams; }
        }

        private Stream[] StreamArray
        {
            get
            {
                var list = new List<Stream>();
                foreach (var stream in Streams.Values)
                {
                    list.Add(stream);
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Gets or sets whether the original offer/answer exchange has completed.
        /// </summary>
        public bool OriginalSignallingExchangeComplete { get; set; }

        /// <summary>
        /// Gets or sets the RTCP multiplex policy.
        /// </summary>
        public MultiplexPolicy MultiplexPolicy { get; set; }

        /// <summary>
        /// Gets the remote candidates found in the remote description.
        /// </summary>
        public Candidate[] RemoteCandidates
        {
            get { return _RemoteCandidates.ToArray(); }
        }

        /// <summary>
        /// Gets the streams whose primary components are to be disabled.
        /// </summary>
        public Pair<Stream, int>[] DisablePrimaryComponents
        {
            get { return _DisablePrimaryComponents.ToArray(); }
        }

        /// <summary>
        /// Gets the streams whose secondary components are to be disabled.
        /// </summary>
        public Pair<Stream, int>[] DisableSecondaryComponents
        {
            get { return _DisableSecondaryComponents.ToArray(); }
        }

        private readonly List<Candidate> _RemoteCandidates = new List<Candidate>();
        private readonly List<Pair<Stream, int>> _DisablePrimaryComponents = new List<Pair<Stream, int>>();
        private readonly List<Pair<Stream, int>> _DisableSecondaryComponents = new List<Pair<Stream, int>>();
        private long _LocalSignallingSessionVersion;
        private long _LocalSignallingSessionId = -1;
        private readonly Dictionary<string, VALMEBEX.IceLink.Sdp.Rtp.MapAttribute> _PayloadsByPT = new Dictionary<string, VALMEBEX.IceLink.Sdp.Rtp.MapAttribute>();
        private readonly Dictionary<string, VALMEBEX.IceLink.Sdp.Rtp.MapAttribute> _PayloadsByDescription = new Dictionary<string, VALMEBEX.IceLink.Sdp.Rtp.MapAttribute>();

        private int[] _AvailablePayloadsPriority = new int[0];
        private SessionDescription _LocalDescription;
        private SessionDescription _RemoteDescription;


        /// <summary>
        /// Inserts the stream before the first entry with a larger Index, so the list stays sorted
        /// by Index ascending and streams with equal Index keep their arrival order. An empty list
        /// just gets the stream appended.
        /// </summary>
        private void InsertInto(List<Stream> list, Stream stream)
        {
            bool inserted = false;
            int i = 0;
            while (!inserted)
            {
                if (i == list.Count)
                {
                    list.Add(stream);
                    inserted = true;
                }
                else
                {
                    if (list[i].Index > stream.Index)
                    {
                        list.Insert(i, stream);
                        inserted = true;
                    }
                    else
                    {
                        ++i;
                    }
                }
            }
        }
        /// <summary>
        /// Adds Media Stream Identifiers (MIDs) sequentially to a new set of streams
        /// </summary>
        internal void SetMediaStreamIdentifications(AudioStream[] audioStreams, VideoStream[] videoStreams, DataStream[] dataStreams)
        {
            //Set stream MIDs sequencially
            int i = 0;
            foreach (var stream in audioStreams)
            {
                if (stream.MediaStreamIdentification == null)
                    stream.MediaStreamIdentification = (audioStreams.Length > 1) ? "audio" + i : "audio";
                ++i;
            }
            i = 0;
            foreach (var stream in videoStreams)
            {
                if (stream.MediaStreamIdentification == null)
                    stream.MediaStreamIdentification = (videoStreams.Length > 1) ? "video" + i : "video";
                ++i;
            }
            i = 0;
            foreach (var stream in dataStreams)
            {
                if (stream.MediaStreamIdentification == null)
                    stream.MediaStreamIdentification = (dataStreams.Length > 1) ? "data" + i : "data";
                ++i;
            }
        }

        /// <summary>
        /// Reorders local streams to match order in the given remote session description SDP offer,
        /// and then chooses appropriate Media Stream Identifiers accordingly. 
        /// Returns which streams need creation or modification.
        /// </summary>
        /// <param name="remoteDescription">The remote session description indicating the media streams.</param>
		/// <param name="audioStreams">The local set of audio streams.</param>
		/// <param name="videoStreams">The local set of video streams.</param>
		/// <param name="dataStreams">The local set of data streams.</param>
        internal Pair<StreamDescription[], object[]> UpdateMediaStreamIdentifications(SessionDescription remoteDescription, AudioStream[] audioStreams, VideoStream[] videoStreams, DataStream[] dataStreams)
        {
            //Order the stream lists to match stream order in remoteDescription and update Mids
            List<Stream> orderedAudioStreams = new List<Stream>();
            foreach (var stream in audioStreams)
            {
                InsertInto(orderedAudioStreams, stream);
            }
            List<Stream> orderedVideoStreams = new List<Stream>();
            foreach (var stream in videoStreams)
            {
                InsertInto(orderedVideoStreams, stream);
            }
            List<Stream> orderedDataStreams = new List<Stream>();
            foreach (var stream in dataStreams)
            {
                InsertInto(orderedDataStreams, stream);
            }
            return ParseSessionDescriptionForStreamChangesAndUpdateMids(remoteDescription, orderedAudioStreams.ToArray(), orderedVideoStreams.ToArray(), orderedDataStreams.ToArray());
        }
        /// <summary>
        /// Creates an offer SessionDescription.
        /// </summary>
        /// <param name="sessionInfo">SessionDescriptionRequirements on how the session should be constructed.</param>
        /// <returns>SessionDescription to send to the Remote peer (throws in promise chain if insufficient native codecs exist).</returns>
        public void CreateOffer(SessionDescriptionRequirements sessionInfo, Promise<SessionDescription> promise)
        {
            CreateOfferAnswer(true, sessionInfo, promise);
        }

        /// <summary>
        /// Creates an answer SessionDescription.
        /// </summary>
        /// <param name="sessionInfo">SessionDescriptionRequirements on how the session should be constructed.</param>
        /// <returns>SessionDescription to send to the Remote peer (throws if insufficient native codecs exist).</returns>
        public void CreateAnswer(SessionDescriptionRequirements sessionInfo, Promise<SessionDescription> promise)
        {
            CreateOfferAnswer(false, sessionInfo, promise);
        }

        private void CreateOfferAnswer(bool isOffer, SessionDescriptionRequirements sessionInfo, Promise<SessionDescription> promise)
        {
            // Offers restart the payload registry from the full dynamic queue. Answers keep the
            // mappings that SetDescription synced from the remote offer, so answer payload types
            // follow the offer's.
            SessionDescription description = null;
            VALMEBEX.IceLink.Sdp.Message msg = null;
            if (isOffer)//restart payloads
            {
                _PayloadsByPT.Clear();
                _PayloadsByDescription.Clear();
                _AvailablePayloadsPriority = CreateDynamicPayloadPriorityQueue();
            }
            try
            {
                description = new SessionDescription
                {
                    Type = isOffer ? SessionDescriptionType.OfferType : SessionDescriptionType.AnswerType,
                    TieBreaker = sessionInfo.TieBreaker,
                    Renegotiation = OriginalSignallingExchangeComplete
                };
                // SessionVersion goes up on every offer or answer, starting at 1. SetDescription
                // on the remote side drops any description whose version is not greater than the
                // one it already holds.
                VALMEBEX.IceLink.Sdp.Origin origin = new VALMEBEX.IceLink.Sdp.Origin(_UnicastOriginIP) { SessionVersion = ++_LocalSignallingSessionVersion };
                // Once the first exchange is complete, the session id from the first description
                // is reused, because SetDescription rejects a remote description whose session id
                // changed.
                if (OriginalSignallingExchangeComplete)
                    origin.SessionId = _LocalSignallingSessionId;
                else
                    _LocalSignallingSessionId = origin.SessionId;

                MultiplexPolicy = sessionInfo.MultiplexPolicy;

                msg = new VALMEBEX.IceLink.Sdp.Message(origin, "Example Media");
                UpdateTrickleIcePolicy(msg, sessionInfo.TrickleIcePolicy);

                foreach (var readerStream in _StreamIndex)
                {
                    bool streamSdesAllowed = readerStream.Type != StreamType.Application && readerStream.SdesPolicy == SdesPolicy.Negotiated && readerStream.EncryptionPolicy != EncryptionPolicy.Disabled;
                    bool nonIntialOfferAndNotUsingDtls = OriginalSignallingExchangeComplete && !readerStream.UseDtls;
                    // Before the first exchange, an offer may propose SDES even if it also offers
                    // DTLS. An answer may only choose SDES when the stream is not using DTLS.
                    bool initialOfferAndNotUsingDtls = !OriginalSignallingExchangeComplete && (isOffer || !readerStream.UseDtls); //DTLS not negotiable if not currently using DTLS/SRTP => SDES will be used.
                    // The stream's own UseSdes can only be switched off here, never on, because it
                    // is ANDed with the policy checks and then written back.
                    bool useSdes = streamSdesAllowed && (nonIntialOfferAndNotUsingDtls || initialOfferAndNotUsingDtls) && readerStream.UseSdes; //Whether to use SDES exchange depends on a few considerations, use the stream's sdes let's know
                    readerStream.UseSdes = useSdes;
                    VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription = readerStream.CreateSdpMediaDescription(msg, useSdes, isOffer, OriginalSignallingExchangeComplete, sessionInfo.BundlePolicy);

                    // A media section with no formats rejects the whole promise and returns
                    // without resolving. No partial description is sent.
                    if (string.IsNullOrEmpty(sdpMediaDescription.Media.FormatDescription))
                    {
                        if (isOffer)
                        {
                            promise.Reject(new Exception(string.Format("No codecs in {0} stream.", readerStream.Type.ToString())));
                        }
                        else
                        {
                            promise.Reject(new Exception(string.Format("No matching codecs in {0} stream.", readerStream.Type.ToString())));
                        }
                        return;
                    }

                    msg.AddMediaDescription(sdpMediaDescription);
                }

                // The media sections are removed and added back through AddMediaDescriptions, so
                // their order comes from that method and not from the stream iteration order.
                SortMediaDescriptions(msg);
                // An offer passes nosync false, so clashing payload types in its own sections get
                // renumbered. An answer passes true, so the types the remote offer chose are kept.
                _AvailablePayloadsPriority = SynchronisePayloads(
                    msg,
                    _PayloadsByPT,
                    _PayloadsByDescription,
                    _AvailablePayloadsPriority,
                    !isOffer);//As we are building the offer, it will not be reused for any other offers/answers thus, allow it's requested payloads

                if (description != null)
                {
                    description.SdpMessage = msg;

                    //Remove rejected BUNDLE ssrcs from the rejected streams
                    if (sessionInfo.BundlePolicy != BundlePolicy.Disabled)
                    {
                        // Runs only when bundling is enabled. It uses the current remote
                        // description and every stream in the dictionary.
                        BundleDescriptionManager.UpdateDescription(description, sessionInfo.BundlePolicy, RemoteDescription, StreamArray);
                    }
                    promise.Resolve(description);
                }

            }
            catch (Exception ex)
            {
                promise.Reject(ex);
            }
        }
        /// <summary>
        /// Returns the order in which free payload types are handed out: 96-127 first, then 35-63,
        /// then 20-24, 27, 29 and 30. That makes 32 + 29 + 5 + 3 = 69 types. 64 and 65 are left out
        /// because they clash with RTCP packet types when RTP and RTCP are multiplexed.
        /// </summary>
        internal static int[] CreateDynamicPayloadPriorityQueue()
        {
            List<int> toReturn = new List<int>();
            //Add as per RFC 3551 & RFC 5761
            //Ranges are from 96 to 127 RTP
            for (int i = 96; i <= 127; i++)
            {
                toReturn.Add(i);
            }
            //Ranges are from 35 to 63 (exclude 64 and 65 to avoid RTCP unresolvability.)
            for (int i = 35; i <= 63; i++)
            {
                toReturn.Add(i);
            }
            //Empty Payloads up to 27 (static payloads, LPC actually is MIME, but exclude it)
            for (int i = 20; i <= 24; i++)
            {
                toReturn.Add(i);
            }
            toReturn.Add(27);//L8
            toReturn.Add(29);//Unassigned (static, but empty)
            toReturn.Add(30);//Unassigned (static, but empty)
            return Utility.ToIntArray(toReturn);
        }
        /// <summary>
        /// Returns the ids "1" to "14" in order. These are the one-byte header-extension ids, and
        /// 15 is not included.
        /// </summary>
        internal static string[] CreateRtpheaderExtensionIdPriorityQueue()
        {
            var toReturn = new string[14];
            for (int i = 1; i <= 14; i++)
            {
                toReturn[i - 1] = i.ToString();
            }
            return toReturn;

        }
        /// <summary>
        /// Ensures all header extensions are mapped to correct id.
        /// </summary>
        /// <param name="message">The target media description</param>
        /// <param name="headerExtensionsByIdToUri">A map of the ids already used for extensions</param>
        /// <param name="headerExtensionByUriToId">A map of the uris already used for extensions</param>
        /// <param name="availableRtpHeaderPriorityQueue">The current header queue to assign a new id if needed</param>
        /// <param name="nosync">If true, sdp is treated as an offer, which means First Fit principle must be followed, and remapping is not allowed, false if sdp corresponds to an answer.</param>
        /// <returns>Queue of available rtpheaders after the synchronisation</returns>
        internal static string[] SynchroniseRtpHeaderExtensions(VALMEBEX.IceLink.Sdp.Message message, Dictionary<string, string> headerExtensionsByIdToUri, Dictionary<string, string> headerExtensionByUriToId, string[] availableRtpHeaderPriorityQueue, bool nosync)//If false, will submit to First Fit Principal
        {
            // The work is done on a copy, so the caller's queue is untouched. The caller stores
            // the returned array in its place.
            var rtpHeaderPriority = new List<string>();

            foreach (var rtpheader in availableRtpHeaderPriorityQueue)
            {
                rtpHeaderPriority.Add(rtpheader);
            }

            VALMEBEX.IceLink.Sdp.MediaDescription[] mds = message.MediaDescriptions;
            for (int i = 0; i < mds.Length; i++)
            {
                VALMEBEX.IceLink.Sdp.Attribute[] attributes = mds[i].GetRtpExtMapAttributes();
                var toDelete = new List<VALMEBEX.IceLink.Sdp.Attribute>();
                foreach (var attribute in attributes)
                {
                    string existingUriAssigned = null;
                    var adjusted = (VALMEBEX.IceLink.Sdp.Rtp.ExtMapAttribute)attribute;
                    string inComingUri = adjusted.Uri;
                    int val = adjusted.Id;
                    string inComingId = val.ToString();
                    string existingUriForId = null;

                    // If the URI is already known under another id, an offer is rewritten to use
                    // the known id. An answer keeps the remote id and only logs it.
                    if (headerExtensionByUriToId.TryGetValue(inComingUri, out existingUriAssigned))
                    {
                        if (existingUriAssigned != inComingId)//If already present, modify to the one which was already there
                        {
                            if (!nosync)
                            {
                                Log.Debug(string.Format("RTP Header extension with URI {0} is already registered with id {1}. Updating id from {2} to {1}.", inComingUri, existingUriAssigned, inComingId));
                                adjusted.Id = ParseAssistant.ParseIntegerValue(existingUriAssigned);
                            }
                            else
                            {
                                Log.Debug(string.Format("RTP Header extension with URI {0} is already registered with id {1}. Will retain the mapping to {2} to respect remote offer, but this assignment is not efficient.", inComingUri, existingUriAssigned, inComingId));
                            }
                        }
                    }
                    else
                    {
                        int val2 = adjusted.Id;
                        string idForInComingExt = val2.ToString();

                        if (headerExtensionsByIdToUri.TryGetValue(idForInComingExt, out existingUriForId))
                        {
                            // If the id is taken by a different URI and no free id is left, the
                            // extension is dropped from this media section.
                            if (rtpHeaderPriority.Count == 0)//If no id available, use old one and delete attribute, not supported
                            {
                                toDelete.Add(attribute);
                                Log.Debug(string.Format("RTP Header extension with URI {0} is already registered with id {1}. RTP Header extension with URI {2} cannot be registered with a new id because all values from the cvalid range 1-14 are in use. Extended range as per RFC 5285 Section 6 has not yet been implemented.", existingUriForId, idForInComingExt, inComingUri));
                            }
                            else//Else update the id
                            {
                                if (!nosync)
                                {
                                    string newid = rtpHeaderPriority[0];
                                    rtpHeaderPriority.RemoveAt(0);
                                    adjusted.Id = ParseAssistant.ParseIntegerValue(newid);
                                    headerExtensionsByIdToUri.Add(newid, inComingUri);
                                    headerExtensionByUriToId.Add(inComingUri, newid);
                                    Log.Debug(string.Format("RTP Header extension with URI {0} is already registered with id {1}. RTP Header extension with URI {2} has been registered with id {3}.", existingUriForId, idForInComingExt, inComingUri, newid));
                                }
                                else
                                {
                                    // In an answer the URI is recorded under the clashing id, so
                                    // two URIs can share one id. The id-to-URI map still holds
                                    // only the first one.
                                    headerExtensionByUriToId.Add(inComingUri, idForInComingExt);
                                    Log.Warn(string.Format("RTP Header extension with URI {0} is already registered with id {1}. RTP Header extension with URI {2} is also registered with the same id. This may have uninteneded consequences.", existingUriForId, idForInComingExt, inComingUri));
                                }
                            }
                        }
                        else//Add it, if already there, do nothing.
                        {
                            // This is the first time both the URI and the id are seen, so the id
                            // is removed from the free queue. Remove does nothing if the id was
                            // never in the queue.
                            headerExtensionsByIdToUri.Add(idForInComingExt, inComingUri);
                            headerExtensionByUriToId.Add(inComingUri, idForInComingExt);
                            rtpHeaderPriority.Remove(idForInComingExt);
                        }
                    }
                }

                // The deletions are collected while iterating and applied afterwards, so the
                // attributes are not removed while the loop is still walking over them.
                foreach (var remmed in toDelete)
                {
                    mds[i].RemoveMediaAttribute(remmed);
                }
                toDelete.Clear();
            }

            return rtpHeaderPriority.ToArray();
        }
        /// <summary>
        /// Renumbering a payload has to update every place that refers to it: the rtpmap, its fmtp,
        /// each rtcp-fb line and the m= format list. If any of these is missed, parameters end up
        /// attached to the wrong codec.
        /// </summary>
        internal static void AssignNewPayloadType(VALMEBEX.IceLink.Sdp.Rtp.MapAttribute attribute, int newPT, VALMEBEX.IceLink.Sdp.Media mediaFormatDescription)
        {
            int currentPT = attribute.PayloadType; //With Payload with existing payload description, must change associated parameters
            attribute.PayloadType = newPT; //1) Map
            if (attribute.RelatedFormatParametersAttribute != null)
            {
                attribute.RelatedFormatParametersAttribute.Format = newPT; //2) Associated fmtp
            }
            var rtcpFeedback = attribute.RelatedRtcpFeedbackAttributes;
            if (rtcpFeedback != null)
            {
                foreach (var feedback in rtcpFeedback)
                {
                    feedback.PayloadType = newPT; //3) Associated rtcp-fb
                }
            }

            if (mediaFormatDescription != null && mediaFormatDescription.FormatDescription != null) //4) Update Media Format Description m=video UDP/TLS/RTP/SAVPF 35 34
            {
                // Every format token equal to the old payload type is replaced. For example, "35
                // 34" with 35 changed to 96 becomes "96 34".
                string[] mediaformat = mediaFormatDescription.FormatDescription.Split(' ', StringSplitOptions.None);
                for (int i = 0, paramsLength = mediaformat.Length; i < paramsLength; ++i)
                {
                    if (mediaformat[i] == currentPT.ToString())
                    {
                        mediaformat[i] = newPT.ToString();
                        mediaFormatDescription.FormatDescription = string.Join(" ", mediaformat);
                    }
                }
            }
        }
        internal static int[] SynchronisePayloads(
            VALMEBEX.IceLink.Sdp.Message message,
            Dictionary<string, VALMEBEX.IceLink.Sdp.Rtp.MapAttribute> payloadsByPT,
            Dictionary<string, VALMEBEX.IceLink.Sdp.Rtp.MapAttribute> payloadsByDescription,
            int[] availablePayloadPriorityQueue,
            bool nosync)
        {
            var payloadPriority = new List<int>();
            foreach (int payload in availablePayloadPriorityQueue)
            {
                payloadPriority.Add(payload);
            }

            VALMEBEX.IceLink.Sdp.MediaDescription[] mds = message.MediaDescriptions;
            for (int i = 0; i < mds.Length; i++)
            {
                VALMEBEX.IceLink.Sdp.Rtp.MapAttribute[] attributes = mds[i].GetRtpMapAttributes();
                var toDelete = new List<VALMEBEX.IceLink.Sdp.Rtp.MapAttribute>();
                //Get All temporary payload type mappings
                foreach (var attr in attributes)
                {
                    string description = GetAttributeDescription(attr);
                    VALMEBEX.IceLink.Sdp.Rtp.MapAttribute existingAttributeForDescription = null;
                    // The key used is the codec description from GetAttributeDescription, not the
                    // name alone. The same codec name with different fmtp values counts as a
                    // separate format.
                    if (payloadsByDescription.TryGetValue(description, out existingAttributeForDescription))
                    {
                        if (existingAttributeForDescription.PayloadType != attr.PayloadType)//If already present, modify to the one which was already there
                        {
                            if (!nosync)// OFFERER !!
                            {
                                Log.Debug(string.Format("Media Format {0} is already registered with payload type {2}. Updating payload type from {1} to {2}.", description, attr.PayloadType.ToString(), existingAttributeForDescription.PayloadType.ToString()));
                                AssignNewPayloadType(attr, existingAttributeForDescription.PayloadType, mds[i].Media);
                            }
                            else // ANSWERER 
                            {
                                Log.Debug(string.Format("Media Format {0} is already registered with payload type {2}. Will retain the mapping to {1} to respect remote offer, but this assignment is not efficient.", description, attr.PayloadType.ToString(), existingAttributeForDescription.PayloadType.ToString()));
                            }
                        }
                    }
                    else
                    {
                        string existingAttributeDescription = null;
                        string payloadTypeKey = attr.PayloadType.ToString();
                        if (payloadsByPT.TryGetValue(payloadTypeKey, out existingAttributeForDescription))
                        {
                            existingAttributeDescription = GetAttributeDescription(existingAttributeForDescription);
                            // When the payload type is taken and no dynamic type is left, the
                            // codec is dropped from this media section.
                            if (payloadPriority.Count == 0)//If no id available, use old one and delete attribute
                            {
                                toDelete.Add(attr);
                                Log.Debug(string.Format("Media Format {0} is already registered with payload type {1}. Media Format {2} cannot be registered with a new payload type because the dynamic payload types have been exhausted (are in use for other codecs). Consider decreasing the number of supported formats. Dynamic mapping reserved types of 1,2,9, 64 and 65 as per RFCs 3551 and RFC 5761 is currently not supported. Overriding static payloads types of 0, 3-18, 25, 26, 28 and 31-34 is also currently not supported. Usage of RTCP-specific payload types in the range 66-95 is not currently supported for multiplexed or non-multiplexed connections.", existingAttributeDescription, payloadTypeKey, description));
                            }
                            else//Else update the id
                            {
                                if (!nosync)// OFFERER !!
                                {
                                    int newpt = payloadPriority[0];
                                    string newptAsString = newpt.ToString();
                                    payloadPriority.RemoveAt(0);
                                    AssignNewPayloadType(attr, newpt, mds[i].Media);
                                    payloadsByPT.Add(newptAsString, attr);
                                    payloadsByDescription.Add(description, attr);
                                    Log.Debug(string.Format("Media Format {0} is already registered with payload type {1}. Media Format {2} has been registered with payload type {3}.", existingAttributeDescription, payloadTypeKey, description, newpt.ToString()));
                                }
                                else // ANSWERER 
                                {
                                    // In an answer the existing payload-type entry is left
                                    // pointing at the old attribute, while the description index
                                    // moves to the new one.
                                    payloadsByDescription.Remove(existingAttributeDescription);
                                    payloadsByDescription.Add(description, attr);
                                    Log.Debug(string.Format("Media Format {0} is already registered with payload type {1}. Media Format updated to {2}.", existingAttributeDescription, payloadTypeKey, description));
                                }

                            }
                        }
                        else//Add it
                        {
                            // Remove takes the int payload type as a value, not an index, and does
                            // nothing if the type is not in the queue. Static types stay out of
                            // the queue.
                            payloadsByPT.Add(payloadTypeKey, attr); //Keep the offers even if rejected, as payloads may be reused somewhere else.
                            payloadsByDescription.Add(description, attr);
                            payloadPriority.Remove(attr.PayloadType);
                        }
                    }
                }

                foreach (var remmed in toDelete)
                {
                    mds[i].RemoveMediaAttribute(remmed);
                }
                toDelete.Clear();
            }

            return Utility.ToIntArray(payloadPriority);
        }

        /// <summary>
        /// Builds the key used for payload matching as "name/clock[/channels-or-params];fmtp...".
        /// For example, H264 with no fmtp gives
        /// "H264/90000;packetization-mode=0;profile-level-id=42000A".
        /// </summary>
        internal static string GetAttributeDescription(VALMEBEX.IceLink.Sdp.Rtp.MapAttribute attribute)
        {
            var desc = attribute.FormatName + "/" + attribute.ClockRate.ToString();
            if (attribute.FormatParameters != null)
            {
                desc += "/" + attribute.FormatParameters;
            }


            string[] specifics = ExtractFormatSpecificParametersFromAttribute(attribute);
            if (specifics.Length == 0)
            {
                return desc;
            }

            return desc + ";" + string.Join(";", specifics);

        }

        /// <summary>
        /// Clears the remote candidates and the secondary components to disable.
        /// </summary>
        public void Clear()
        {
            _RemoteCandidates.Clear();
            _DisableSecondaryComponents.Clear();
        }

        /// <summary>
        /// Extract relevant RFC dictated paremeters from the attribute FormatSpecificParameters bearing in mind codec passed.
        /// If no fmtp line is present, we will return the primordial message indicating how we want to receive it.
        /// RFC 7742 gives some general guidelines as to the behaviour of this field in webrtc context.
        /// </summary>
        public static string[] ExtractFormatSpecificParametersFromAttribute(VALMEBEX.IceLink.Sdp.Rtp.MapAttribute attribute)
        {
            var toReturn = new List<string>();

            string[] currentfmtp = new string[0];
            var relatedParameterAttribute = attribute.RelatedFormatParametersAttribute;
            if (relatedParameterAttribute != null && relatedParameterAttribute.FormatSpecificParameters != null)
            {
                currentfmtp = relatedParameterAttribute.FormatSpecificParameters.Split(';', StringSplitOptions.None);
            }
            // For H264, H265 and VP9, only the listed keys take part in matching, and any key that
            // is missing is filled with its default. As a result, a codec with an empty fmtp
            // matches one that states the defaults explicitly.
            if (attribute.FormatName.Equals(VideoFormat.H264Name, StringComparison.OrdinalIgnoreCase))
            {
                const string baseprofile = "profile-level-id=42000A";
                const string mode0 = "packetization-mode=0";

                string packetization_mode = mode0;
                string profile_level_id = baseprofile;

                foreach (var f in currentfmtp)
                {
                    if (!string.IsNullOrEmpty(f) && f.IndexOf("=", StringComparison.OrdinalIgnoreCase) != -1) //Check if all variables are within the fmtp line
                    {
                        var split = f.Split('=', StringSplitOptions.None);
                        // Keys are compared with case, while the codec name is compared without
                        // case.
                        if (split[0] == "packetization-mode")
                        {
                            packetization_mode = f;
                        }
                        else if (split[0] == "profile-level-id")
                        {
                            profile_level_id = f;
                        }
                    }
                }
                toReturn.Add(packetization_mode);
                toReturn.Add(profile_level_id); //Maximum profile of H264
            }
            else if (attribute.FormatName.Equals(VideoFormat.H265Name, StringComparison.OrdinalIgnoreCase))
            {
                const string profile = "profile-id=1";
                const string level = "level-id=93";
                const string tier = "tier-flag=0";
                string profile_id = profile;
                string level_id = level;
                string tier_flag = tier;

                foreach (var f in currentfmtp)
                {
                    if (!string.IsNullOrEmpty(f) && f.IndexOf("=") != -1)//Check if all variables are within the fmtp line
                    {
                        var split = f.Split('=', StringSplitOptions.None);
                        if (split[0] == "profile-id")
                        {
                            profile_id = f;
                        }
                        else if (split[0] == "level-id")
                        {
                            level_id = f;
                        }
                        else if (split[0] == "tier-flag")
                        {
                            tier_flag = f;
                        }
                    }
                }

                toReturn.Add(profile_id);//Maximum profile of H265 main10
                toReturn.Add(level_id);//Maximum level of H265 HL 4.1 + HM 5.0 VI [HP]
                toReturn.Add(tier_flag);//Maximum level tier flag of H265, set to none
            }
            else if (attribute.FormatName.Equals(VideoFormat.Vp9Name, StringComparison.OrdinalIgnoreCase))
            {
                const string profile2 = "profile-id=0";
                string profile_id = profile2;

                foreach (var f in currentfmtp)
                {
                    if (!string.IsNullOrEmpty(f) && f.IndexOf("=") != -1)//Check if all variables are within the fmtp line
                    {
                        var split = f.Split('=', StringSplitOptions.None);
                        if (split[0] == "profile-id")
                        {
                            profile_id = f;
                        }
                    }
                }

                toReturn.Add(profile_id); //Maximum profile of Vp9 based on firefox/chrome versions available.
            }
            else if (attribute.FormatName.Equals(VideoFormat.Vp8Name, StringComparison.OrdinalIgnoreCase) ||
                     attribute.FormatName.Equals(AudioFormat.OpusName, StringComparison.OrdinalIgnoreCase) ||
                     attribute.FormatName.Equals(AudioFormat.PcmaName, StringComparison.OrdinalIgnoreCase) ||
                     attribute.FormatName.Equals(AudioFormat.PcmuName, StringComparison.OrdinalIgnoreCase) ||
                     attribute.FormatName.Equals(AudioFormat.L16Name, StringComparison.OrdinalIgnoreCase))
            {
                //For websites, in these cases, nothing is suggested.
            }
            else
            {
                // Any other codec adds its whole fmtp list in the order it was written. Different
                // ordering therefore gives a different key.
                foreach (var f in currentfmtp)
                {
                    toReturn.Add(f);
                }
            }
            return toReturn.ToArray();
        }
        /// <summary>
        /// Sdp specific processing for the streams. 
        /// </summary>
        protected override Error ProcessSdpMediaDescriptionForStream(Stream stream, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, int sdpMediaIndex, bool isLocalDescription, bool isRenegotiation)
        {
            // SDP candidates are not populated on Local Descriptions.
            if (isLocalDescription)
            {
                return null;
            }

            bool rtcpMultiplexingSupported = sdpMediaDescription.RtcpMultiplexingSupported;
            if (!isLocalDescription)
            {
                var candidateAttributes = sdpMediaDescription.GetCandidateAttributes();
                if (candidateAttributes != null)
                {
                    foreach (VALMEBEX.IceLink.Sdp.Ice.CandidateAttribute candidateAttribute in candidateAttributes)
                    {
                        var candidate = new Candidate
                        {
                            SdpMediaIndex = sdpMediaIndex,
                            SdpCandidateAttribute = candidateAttribute
                        };
                        _RemoteCandidates.Add(candidate);
                    }
                }

                if (stream.Type != StreamType.Application)
                {
                    // If the peer does not multiplex RTCP and local policy requires it, the result
                    // is an error. If the peer does multiplex and policy is Negotiated, the stream
                    // is queued so its RTCP component can be disabled.
                    if (!rtcpMultiplexingSupported && MultiplexPolicy == MultiplexPolicy.Required)
                    {
                        return new Error(ErrorCode.ConnectionInvalidArchitecture, new Exception("Local policy requires Rtcp component multiplexing, but peer does not support it."));
                    }
                    else if (rtcpMultiplexingSupported && MultiplexPolicy == MultiplexPolicy.Negotiated)
                    {
                        _DisableSecondaryComponents.Add(new Pair<Stream, int>(stream, sdpMediaIndex));
                    }
                }
            }
            return null;
        }

        private void SortMediaDescriptions(VALMEBEX.IceLink.Sdp.Message msg)
        {
            VALMEBEX.IceLink.Sdp.MediaDescription[] descriptions = msg.MediaDescriptions;
            foreach (VALMEBEX.IceLink.Sdp.MediaDescription description in descriptions)
            {
                msg.RemoveMediaDescription(description);
            }
            AddMediaDescriptions(msg, descriptions);
        }
        public SessionDescription RemoteDescription
        {
            get { return _RemoteDescription; }
        }
        public SessionDescription LocalDescription
        {
            get { return _LocalDescription; }
        }

        /// <summary>
        /// Sets the local or remote description.
        /// </summary>
        /// <param name="description">The description to set.</param>
        /// <param name="local">True if local description; false if remote.</param>
        /// <returns>True if both local and remote descriptions have been set; false if otherwise.</returns>
        public bool SetDescription(SessionDescription description, bool local)
        {
            bool updated = false;
            if (local)
            {
                _LocalDescription = description;
                updated = true;
            }
            else
            {
                // -1 means there is no current description or no SDP message. When no remote
                // description exists yet, any version 0 or above is accepted.
                long currentId = (_RemoteDescription != null) ? _RemoteDescription.SessionId : -1;
                long receivedId = (description.SdpMessage != null) ? description.SessionId : -1;
                long receivedVersion = (description.SdpMessage != null) ? description.SessionVersion : -1;
                long currentVersion = (_RemoteDescription != null) ? _RemoteDescription.SessionVersion : -1;
                //Can't renegotiate with a session id change. Not allowed by SDP (RFC 4566) and error-prone.
                if (currentId != -1 && currentId != receivedId)
                {
                    _log.Error(@"SDP session ID changed in remote description. Cannot renegotiate.");
                }
                else if (receivedVersion > currentVersion) //Make sure this isn't an obsolete renegotiation already processed.
                {
                    _RemoteDescription = description;
                    updated = true;
                }
                else
                {
                    _log.Debug(string.Format("Received SDP message with Id {0} and version {1}, but existing remote description has version {2}. Discarding stale received description.", receivedId.ToString(), receivedVersion.ToString(), currentVersion.ToString()));
                }
            }
            //An Offer to which the receiver can respond with an answer, lazy answers and non-responsive offers are not permited.
            if (!description.IsOffer)//If it is an answer, make sure renegotiation will be processed without sid changes.
            {
                OriginalSignallingExchangeComplete = true;
            }
            else if (!local)// Else if it's a remote offer, since we are going to respond, we need to resync payloads first to give a mapping available.
            {
                // The registry is rebuilt from the remote offer with nosync true, so the local
                // answer adopts the remote payload numbers. This happens even if the offer was
                // discarded as stale above.
                _PayloadsByDescription.Clear();
                _PayloadsByPT.Clear();
                _AvailablePayloadsPriority = CreateDynamicPayloadPriorityQueue();
                _AvailablePayloadsPriority = SynchronisePayloads(
                    description.SdpMessage,
                    _PayloadsByPT,
                    _PayloadsByDescription,
                    _AvailablePayloadsPriority,
                    true); //As we are preparing the payloads for an offer/aswer we should derive from a received offer on the assumption that the remote peer 
                           //Will process payloads that it published as they respect its mappings.
            }

            // This returns true only when this call stored something and both descriptions are
            // present.
            if (updated == true && _LocalDescription != null && RemoteDescription != null)
            {
                return true;
            }

            return false;
        }

        protected override void UpdateLocalAudioDescription(VALMEBEX.IceLink.Sdp.MediaDescription mediaDescription, AudioStream audioStream)
        {
            if (audioStream.L16Disabled)
            {
                mediaDescription.PurgeFormat(AudioFormat.L16Name);
            }
        }
    }
}
