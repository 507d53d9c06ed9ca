/*
 * Models one media section of an SDP description. It holds the media line, an optional title,
 * connection data, bandwidth lines, an encryption key and a collection of attributes, and it can
 * render the section to text or parse it from text. RTCP feedback and format-parameter attributes
 * are not stored in the attribute collection. Each one is linked to the rtpmap attribute that has
 * the same payload type, or parked in an orphan list until such an rtpmap is added.
 * MediaAttributes and ToString rebuild the flat order by placing each rtpmap's linked attributes
 * straight after it. Most other members are lookups by attribute type over the shared collection,
 * while the purge and ordering methods keep the media line's format list in step with the rtpmap
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents a media description.
    /// </summary>
    public class MediaDescription
    {
        #region Private Fields

        /// <summary>
        /// List of bandwidths.
        /// </summary>
        private List<Bandwidth> _Bandwidths = new List<Bandwidth>();

        /// <summary>
        /// List of media attributes.
        /// </summary>
        private AttributeCollection _MediaAttributes = new AttributeCollection();

        /// <summary>
        /// List of orphaned RTP attributes.
        /// </summary>
        private List<Attribute> _OrphanedAttributes = new List<Attribute>();

        #endregion

        #region Properties

        /// <summary>
        /// The media component of the media description.
        /// </summary>
        public Media Media { get; private set; }

        /// <summary>
        /// A value indicating whether the media is audio.
        /// </summary>
        public bool IsAudio
        {
            get
            {
                // Same pattern as the other IsXxx getters: each passes a MediaType constant to
                // IsMediaType, so they differ only in the string compared.
                return IsMediaType(MediaType.Audio);
            }
        }

        /// <summary>
        /// A value indicating whether the media is video.
        /// </summary>
        public bool IsVideo
        {
            get
            {
                return IsMediaType(MediaType.Video);
            }
        }

        /// <summary>
        /// A value indicating whether the media is application.
        /// </summary>
        public bool IsApplication
        {
            get
            {
                return IsMediaType(MediaType.Application);
            }
        }

        /// <summary>
        /// A value indicating whether the media is text.
        /// </summary>
        public bool IsText
        {
            get
            {
                return IsMediaType(MediaType.Text);
            }
        }

        /// <summary>
        /// A value indicating whether the media is message.
        /// </summary>
        public bool IsMessage
        {
            get
            {
                return IsMediaType(MediaType.Message);
            }
        }

        /// <summary>
        /// Shared test behind IsAudio, IsVideo, IsApplication, IsText and IsMessage. It compares
        /// Media.MediaType with the given constant using string equality, which is ordinal and
        /// case-sensitive, so "Audio" would not match a constant "audio". A null Media yields false
        /// rather than throwing. Because the constructor rejects a null media and the setter is
        /// private, the answer in practice depends only on the media type string.
        /// </summary>
        private bool IsMediaType(string mediaType)
        {
            var media = Media;
            if (media != null && media.MediaType == mediaType)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Title of the media as a whole or of the individual sessions.
        /// </summary>
        public string MediaTitle { get; set; }

        /// <summary>
        /// Connection data for the media.
        /// </summary>
        public ConnectionData ConnectionData { get; set; }

        /// <summary>
        /// List of bandwidth fields, which denote the proposed 
        /// bandwidth to be used by the media.
        /// </summary>
        public Bandwidth[] Bandwidths
        {
            get
            {
                // Returns a fresh copy of the backing list, so changing the returned array does
                // not alter this description; changes must go through AddBandwidth and
                // RemoveBandwidth.
                return _Bandwidths.ToArray();
            }
        }

        /// <summary>
        /// Encryption key to be used with the media.
        /// </summary>
        public EncryptionKey EncryptionKey { get; set; }

        /// <summary>
        /// List of media attributes.
        /// </summary>
        public Attribute[] MediaAttributes
        {
            get
            {
                // Rebuilds the flat sequence a reader of the SDP would see: stored attributes in
                // collection order, with each rtpmap followed by its linked feedback attributes
                // and then its linked format-parameters attribute. Example: a stored rtpmap for
                // payload 96 linked to feedback "nack" and "ccm fir" and to an fmtp for 96 yields
                // rtpmap 96, nack, ccm fir, fmtp 96. Orphaned attributes are not part of the
                // result.
                List<Attribute> attributeList = new List<Attribute>();
                foreach (Attribute attribute in _MediaAttributes.ToArray())
                {
                    attributeList.Add(attribute);
                    if (attribute.AttributeType == AttributeType.RtpMapAttribute)
                    {
                        // The AttributeType check above guards this cast; an attribute that
                        // reports RtpMapAttribute but is not an Rtp.MapAttribute would make the
                        // cast throw InvalidCastException.
                        var rtpMapAttribute = (VALMEBEX.IceLink.Sdp.Rtp.MapAttribute)attribute;

                        VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute[] rtcpFeedbackAttributes = rtpMapAttribute.RelatedRtcpFeedbackAttributes;
                        if (rtcpFeedbackAttributes != null)
                        {
                            foreach (var rtcpFeedbackAttribute in rtcpFeedbackAttributes)
                            {
                                attributeList.Add(rtcpFeedbackAttribute);
                            }
                        }

                        FormatParametersAttribute formatParametersAttribute = rtpMapAttribute.RelatedFormatParametersAttribute;
                        if (formatParametersAttribute != null)
                        {
                            attributeList.Add(formatParametersAttribute);
                        }
                    }
                }
                // A new array on every call, so edits to it never flow back into the description.
                return attributeList.ToArray();
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a MediaDescription instance.
        /// </summary>
        /// <param name="media">Media component of the description.</param>
        public MediaDescription(Media media)
        {
            // Media is assigned only here and has a private setter, so this check keeps it
            // non-null for the life of the instance. A plain Exception is thrown rather than
            // ArgumentNullException, so callers that catch by type must catch Exception.
            if (media == null)
            {
                throw new Exception("media cannot be null.");
            }
            Media = media;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Adds a Bandwidth field to the media description.
        /// </summary>
        /// <param name="bandwidth">Bandwidth field to add.</param>
        public void AddBandwidth(Bandwidth bandwidth)
        {
            // No duplicate check is made: adding the same bandwidth twice produces two b= lines in
            // ToString.
            _Bandwidths.Add(bandwidth);
        }

        /// <summary>
        /// Removes a Bandwidth field from the media description.
        /// </summary>
        /// <param name="bandwidth">Bandwidth field to remove.</param>
        public bool RemoveBandwidth(Bandwidth bandwidth)
        {
            // List.Remove drops only the first element that Bandwidth's Equals treats as equal to
            // the argument, and returns false when nothing matches.
            return _Bandwidths.Remove(bandwidth);
        }

        /// <summary>
        /// A value indicating whether the media is to be bundle only.
        /// </summary>
        public bool BundleOnly
        {
            get
            {
                // True when at least one bundle-only attribute is stored.
                // RtcpMultiplexingSupported reads the same helper, so adding bundle-only also
                // makes that property report true.
                return GetBundleOnlyAttributeFromCollection(_MediaAttributes) != null;
            }
        }

        /// <summary>
        /// Adds a media attribute to the session description.
        /// </summary>
        /// <param name="attribute">Attribute to add.</param>
        public void AddMediaAttribute(Attribute attribute)
        {
            // The registration lookup below uses the runtime type of the attribute, so passing
            // null throws NullReferenceException here before any check runs.
            var attributeType = attribute.GetType();

            bool isMediaLevel = Attribute.IsMediaLevel(attributeType);
            bool isSessionLevel = Attribute.IsSessionLevel(attributeType);

            // An attribute type must be registered as media-level to be accepted. One registered
            // for the session level only, or not registered at all, is rejected with a plain
            // Exception and nothing is stored.
            if (!isMediaLevel && !isSessionLevel)
            {
                throw new Exception("Attribute is not registered.");
            }
            else if (isSessionLevel && !isMediaLevel)
            {
                throw new Exception("Attribute is session-only.");
            }
            else
            {
                // Feedback and format-parameter attributes never enter _MediaAttributes. They are
                // linked to rtpmap attributes by payload type instead, which is why
                // MediaAttributes and ToString expand each rtpmap when they walk the collection.
                if (attribute.AttributeType == AttributeType.RtcpFeedbackAttribute || attribute.AttributeType == AttributeType.FormatParametersAttribute)
                {
                    int payloadType = -1;
                    VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute rtcpFeedbackAttribute = null;
                    FormatParametersAttribute formatParametersAttribute = null;

                    if (attribute.AttributeType == AttributeType.RtcpFeedbackAttribute)
                    {
                        rtcpFeedbackAttribute = (VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute)attribute;
                        payloadType = rtcpFeedbackAttribute.PayloadType;
                    }
                    else
                    {
                        formatParametersAttribute = (FormatParametersAttribute)attribute;
                        payloadType = formatParametersAttribute.Format;
                    }

                    bool matched = false;

                    // A payload type of -1 skips matching altogether, so such an attribute goes
                    // straight to the orphan list. For any other value every stored rtpmap with
                    // that payload type gets the link, not only the first one found.
                    if (payloadType > -1)
                    {
                        foreach (var rtpMapAttribute in GetRtpMapAttributes())
                        {
                            if (payloadType == rtpMapAttribute.PayloadType)
                            {
                                matched = true;

                                if (rtcpFeedbackAttribute != null)
                                {
                                    rtpMapAttribute.AddRelatedRtcpFeedbackAttribute(rtcpFeedbackAttribute);
                                }
                                // A format-parameters attribute overwrites the rtpmap's previous
                                // link, so each rtpmap keeps at most one. How repeated feedback
                                // attributes are kept is up to AddRelatedRtcpFeedbackAttribute.
                                if (formatParametersAttribute != null)
                                {
                                    rtpMapAttribute.RelatedFormatParametersAttribute = formatParametersAttribute;
                                }
                            }
                        }
                    }

                    // Unmatched attributes wait here for a later rtpmap with the same payload
                    // type. Example: adding fmtp 111 before rtpmap 111 parks the fmtp; adding
                    // rtpmap 111 afterwards adopts it in the block below and empties that slot of
                    // the orphan list.
                    if (!matched)
                    {
                        _OrphanedAttributes.Add(attribute);
                    }
                }
                else
                {
                    _MediaAttributes.AddAttribute(attribute);
                }

                // This runs after the rtpmap has been stored, so feedback and fmtp attributes that
                // were added before their rtpmap still get linked to it.
                if (attribute.AttributeType == AttributeType.RtpMapAttribute)
                {
                    var rtpMapAttribute = (VALMEBEX.IceLink.Sdp.Rtp.MapAttribute)attribute;

                    int payloadType = rtpMapAttribute.PayloadType;

                    // Loops over a copy so entries can be removed from _OrphanedAttributes inside
                    // the loop without invalidating the enumerator.
                    foreach (var orphanedAttribute in _OrphanedAttributes.ToArray())
                    {
                        if (orphanedAttribute.AttributeType == AttributeType.RtcpFeedbackAttribute)
                        {
                            var rtcpFeedbackAttribute = (VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute)orphanedAttribute;
                            if (rtcpFeedbackAttribute.PayloadType == payloadType)
                            {
                                rtpMapAttribute.AddRelatedRtcpFeedbackAttribute(rtcpFeedbackAttribute);
                                // Once adopted, an orphan leaves the list, so a later rtpmap with
                                // the same payload type will not pick it up a second time.
                                _OrphanedAttributes.Remove(orphanedAttribute);
                            }
                        }
                        else if (orphanedAttribute.AttributeType == AttributeType.FormatParametersAttribute)
                        {
                            FormatParametersAttribute formatParametersAttribute = (FormatParametersAttribute)orphanedAttribute;
                            if (formatParametersAttribute.Format == payloadType)
                            {
                                rtpMapAttribute.RelatedFormatParametersAttribute = formatParametersAttribute;
                                _OrphanedAttributes.Remove(orphanedAttribute);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a media attribute to the session description at the specified index.
        /// </summary>
        /// <param name="attribute">Attribute to add.</param>
        /// <param name="index">Index at which to insert.</param>
        public void InsertMediaAttribute(Attribute attribute, int index)
        {
            // Delegates to AddMediaAttribute, so the same registration checks and payload-type
            // linking apply as for an ordinary add.
            AddMediaAttribute(attribute);
        }

        /// <summary>
        /// Removes a media attribute from the session description.
        /// </summary>
        /// <param name="attribute">Attribute to remove.</param>
        public bool RemoveMediaAttribute(Attribute attribute)
        {
            // Feedback and format-parameter attributes are removed by unlinking them from an
            // rtpmap, because they are not stored in the collection. The orphan list is not
            // searched, so removing an orphaned attribute returns false.
            AttributeType attributeType = attribute.AttributeType;
            if (attributeType == AttributeType.FormatParametersAttribute)
            {
                var formatParametersAttribute = (FormatParametersAttribute)attribute;

                foreach (var rtpMapAttribute in GetRtpMapAttributes())
                {
                    if (rtpMapAttribute.RelatedFormatParametersAttribute != null)
                    {
                        // Matching is by format number, not by object identity. Any fmtp with the
                        // same Format as a linked one clears the link on the first rtpmap found,
                        // and the search stops there, so other rtpmaps sharing that payload type
                        // keep their links.
                        var matched = rtpMapAttribute.RelatedFormatParametersAttribute.Format == formatParametersAttribute.Format;
                        if (matched)
                        {
                            rtpMapAttribute.RelatedFormatParametersAttribute = null;
                            return matched;
                        }
                    }
                }
            }
            else if (attributeType == AttributeType.RtcpFeedbackAttribute)
            {
                var rtcpFeedbackAttribute = (VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute)attribute;

                foreach (var rtpMapAttribute in GetRtpMapAttributes())
                {
                    if (rtpMapAttribute.RelatedRtcpFeedbackAttributes != null)
                    {
                        // The rtpmap itself decides whether it held this feedback attribute. The
                        // first rtpmap that reports a removal ends the search.
                        var matched = rtpMapAttribute.RemoveRelatedRtcpFeedbackAttribute(rtcpFeedbackAttribute);
                        if (matched)
                        {
                            return matched;
                        }
                    }
                }
            }
            else
            {
                // Every other attribute, rtpmaps included, is removed directly from the
                // collection. Removing an rtpmap this way leaves its feedback and fmtp links on
                // the removed object; PurgeRtpMapAttribute handles those separately.
                return _MediaAttributes.Remove(attribute);
            }

            // Reached only when a feedback or fmtp attribute was not linked to any stored rtpmap.
            return false;
        }

        /// <summary>
        /// Gets a string representation of the media description.
        /// </summary>
        /// <returns>String representation of the media description.</returns>
        public override string ToString()
        {
            // Writes each field as one CRLF-terminated line in the order media, i=, c=, b=, k=,
            // then attributes. Each rtpmap is followed by its linked feedback lines and then its
            // fmtp line, the same order that MediaAttributes produces. Orphaned attributes are not
            // written.
            StringBuilder builder = new StringBuilder();

            // Add media fields.
            builder.Append(Media.ToString() + "\r\n");
            // The title is written after an "i=" prefix; Parse strips the same two characters, so
            // a title goes back in unchanged.
            if (MediaTitle != null)
            {
                builder.Append("i=" + MediaTitle + "\r\n");
            }
            if (ConnectionData != null)
            {
                builder.Append(ConnectionData.ToString() + "\r\n");
            }
            foreach (Bandwidth bandwidth in Bandwidths)
            {
                builder.Append(bandwidth.ToString() + "\r\n");
            }
            if (EncryptionKey != null)
            {
                builder.Append(EncryptionKey.ToString() + "\r\n");
            }

            // Walks a copy of the collection, so the output follows the collection's own attribute
            // order.
            foreach (Attribute attribute in _MediaAttributes.ToArray())
            {
                builder.Append(attribute.ToString() + "\r\n");

                if (attribute.AttributeType == AttributeType.RtpMapAttribute)
                {
                    var rtpMapAttribute = (VALMEBEX.IceLink.Sdp.Rtp.MapAttribute)attribute;

                    VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute[] rtcpFeedbackAttributes = rtpMapAttribute.RelatedRtcpFeedbackAttributes;
                    if (rtcpFeedbackAttributes != null)
                    {
                        foreach (var rtcpFeedbackAttribute in rtcpFeedbackAttributes)
                        {
                            builder.Append(rtcpFeedbackAttribute.ToString() + "\r\n");
                        }
                    }

                    FormatParametersAttribute formatParametersAttribute = rtpMapAttribute.RelatedFormatParametersAttribute;
                    if (formatParametersAttribute != null)
                    {
                        builder.Append(formatParametersAttribute.ToString() + "\r\n");
                    }
                }
            }

            return builder.ToString();
        }

        #endregion

        #region Parsing

        /// <summary>
        /// Parses a MediaDescription.
        /// </summary>
        /// <param name="s">MediaDescription string to parse.</param>
        /// <returns>MediaDescription resulting from the parse.</returns>
        public static MediaDescription Parse(string s)
        {
            // The result is indexed directly, so SplitAndClean must yield at least one non-empty
            // token or the next line throws. Any later empty token would also throw when its first
            // character is read.
            string[] tokens = Utility.SplitAndClean(s);

            // Create media description.
            if (tokens[0][0] != 'm')
            {
                return null;
            }
            MediaDescription mediaDescription = new MediaDescription(VALMEBEX.IceLink.Sdp.Media.Parse(tokens[0]));

            // Three local maps keyed by payload type as a decimal string pair rtpmap, fmtp and
            // rtcp-fb lines whichever of them appears first. Feedback and fmtp lines bypass
            // AddMediaAttribute, so they never reach the orphan list. One with no rtpmap of the
            // same payload type is kept only in these maps and does not appear in the result.
            var formatParametersAttributesByPayloadType = new Dictionary<string, FormatParametersAttribute>();
            var rtpMapAttributesByPayloadType = new Dictionary<string, VALMEBEX.IceLink.Sdp.Rtp.MapAttribute>();
            var rtcpFeedbackAttributesByPayloadType = new Dictionary<string, List<VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute>>();

            // Iterate fields.
            for (int i = 1; i < tokens.Length; i++)
            {
                string token = tokens[i];
                // Media-level fields (not expected at session-level):
                // a (zero or more)
                // i
                // c
                // b (zero or more)
                // k
                if (token[0] == 'a')
                {
                    // Attributes other than feedback and fmtp go through AddMediaAttribute, so an
                    // unregistered or session-only attribute makes Parse throw rather than skip
                    // the line.
                    Attribute attribute = Attribute.Parse(token);
                    if (attribute.AttributeType != AttributeType.RtcpFeedbackAttribute &&
                        attribute.AttributeType != AttributeType.FormatParametersAttribute)
                    {
                        mediaDescription.AddMediaAttribute(attribute);
                        if (attribute.AttributeType == AttributeType.RtpMapAttribute)
                        {
                            var rtpMapAttribute = (VALMEBEX.IceLink.Sdp.Rtp.MapAttribute)attribute;

                            // A later rtpmap with the same payload type overwrites this map entry,
                            // so fmtp and feedback lines that follow it link only to that later
                            // rtpmap.
                            string rtpMapAttributeKey = rtpMapAttribute.PayloadType.ToString();
                            rtpMapAttributesByPayloadType[rtpMapAttributeKey] = rtpMapAttribute;

                            FormatParametersAttribute formatParametersAttribute = null;
                            // Picks up an fmtp line that appeared before this rtpmap.
                            if (formatParametersAttributesByPayloadType.TryGetValue(rtpMapAttributeKey, out formatParametersAttribute))
                            {
                                rtpMapAttribute.RelatedFormatParametersAttribute = formatParametersAttribute;
                            }

                            List<VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute> rtcpFeedbackAttributeList = null;
                            if (rtcpFeedbackAttributesByPayloadType.TryGetValue(rtpMapAttributeKey, out rtcpFeedbackAttributeList))
                            {
                                // Hands over, all at once, every feedback line seen so far for
                                // this payload type.
                                rtpMapAttribute.ResetRtcpFeedbackAttributes(rtcpFeedbackAttributeList.ToArray());
                            }
                        }
                    }
                    else
                    {
                        if (attribute.AttributeType == AttributeType.RtcpFeedbackAttribute)
                        {
                            var rtcpFeedbackAttribute = (VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute)attribute;

                            // A wildcard payload type of -1 becomes the key "-1", which is handled
                            // separately below.
                            string rtcpFeedbackAttributeKey = rtcpFeedbackAttribute.PayloadType.ToString();
                            List<VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute> rtcpFeedbackAttributeList = null;
                            // Repeated rtcp-fb lines for one payload type append to a single list.
                            // Example: "rtcp-fb:96 nack" then "rtcp-fb:96 ccm fir" leaves the list
                            // holding nack and ccm fir, and the second line hands both to rtpmap
                            // 96 if it has been seen.
                            if (!rtcpFeedbackAttributesByPayloadType.TryGetValue(rtcpFeedbackAttributeKey, out rtcpFeedbackAttributeList))
                            {
                                rtcpFeedbackAttributeList = new List<VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute>();
                            }
                            rtcpFeedbackAttributeList.Add(rtcpFeedbackAttribute);

                            rtcpFeedbackAttributesByPayloadType[rtcpFeedbackAttributeKey] = rtcpFeedbackAttributeList;

                            // The key "-1" applies the feedback to every rtpmap parsed so far.
                            // Rtpmaps that come after it look up only their own payload type and
                            // therefore do not receive it.
                            if (rtcpFeedbackAttributeKey == "-1")
                            {
                                foreach (string rtpMapAttributeKey in rtpMapAttributesByPayloadType.Keys)
                                {
                                    rtpMapAttributesByPayloadType[rtpMapAttributeKey].AddRelatedRtcpFeedbackAttribute(rtcpFeedbackAttribute);
                                }
                            }
                            else
                            {
                                VALMEBEX.IceLink.Sdp.Rtp.MapAttribute rtpMapAttribute = null;
                                if (rtpMapAttributesByPayloadType.TryGetValue(rtcpFeedbackAttributeKey, out rtpMapAttribute))
                                {
                                    rtpMapAttribute.ResetRtcpFeedbackAttributes(rtcpFeedbackAttributeList.ToArray());
                                }
                            }
                        }
                        else if (attribute.AttributeType == AttributeType.FormatParametersAttribute)
                        {
                            FormatParametersAttribute formatParametersAttribute = (FormatParametersAttribute)attribute;

                            string formatParametersAttributeKey = formatParametersAttribute.Format.ToString();
                            // A second fmtp for the same payload type replaces the first, both in
                            // the map and on the rtpmap it links to.
                            formatParametersAttributesByPayloadType[formatParametersAttributeKey] = formatParametersAttribute;

                            VALMEBEX.IceLink.Sdp.Rtp.MapAttribute rtpMapAttribute = null;
                            if (rtpMapAttributesByPayloadType.TryGetValue(formatParametersAttributeKey, out rtpMapAttribute))
                            {
                                rtpMapAttribute.RelatedFormatParametersAttribute = formatParametersAttribute;
                            }
                        }
                    }
                }
                // m gets consumed when the media description is created above.
                if (token[0] == 'i')
                {
                    // Substring(2) drops the "i=" prefix. A token of exactly "i=" gives an empty
                    // title; a token of just "i" throws ArgumentOutOfRangeException.
                    mediaDescription.MediaTitle = token.Substring(2);
                }
                else if (token[0] == 'c')
                {
                    // A later c= line replaces an earlier one, while b= lines below accumulate
                    // through AddBandwidth.
                    mediaDescription.ConnectionData = VALMEBEX.IceLink.Sdp.ConnectionData.Parse(token);
                }
                else if (token[0] == 'b')
                {
                    mediaDescription.AddBandwidth(Bandwidth.Parse(token));
                }
                else if (token[0] == 'k')
                {
                    // As with c=, only the last k= line is kept.
                    mediaDescription.EncryptionKey = VALMEBEX.IceLink.Sdp.EncryptionKey.Parse(token);
                }
            }

            // Return media description.
            return mediaDescription;
        }

        #endregion

        #region Feedback

        /// <summary>
        /// Gets the RTCP multiplexing attribute.
        /// </summary>
        /// <returns>The RTCP multiplexing attribute.</returns>
        internal Attribute GetRtcpMuxAttribute()
        {
            Attribute attribute = null;
            // Returns null rather than throwing when no rtcp-mux attribute is stored.
            if (_MediaAttributes.TryGetAttribute(AttributeType.RtcpMuxAttribute, out attribute))
            {
                return attribute;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Static over a passed collection, so the same check works on any AttributeCollection and
        /// not only on this instance's. The presence of one rtcp-mux attribute is enough; its
        /// content is not read.
        /// </summary>
        internal static bool GetRtcpMultiplexingSupportFromCollection(AttributeCollection attributes)
        {
            Attribute mediaAttribute = null;
            if (attributes.TryGetAttribute(AttributeType.RtcpMuxAttribute, out mediaAttribute))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// True if any group attribute in the collection uses bundling semantics. Other group
        /// semantics are ignored, and a collection with no group attributes gives false.
        /// </summary>
        internal static bool GetBundlingSupportFromCollection(AttributeCollection attributes)
        {
            Attribute[] groupAttributes = null;
            if (attributes.TryGetAttributes(AttributeType.GroupAttribute, out groupAttributes))
            {
                foreach (var groupAttribute in groupAttributes)
                {
                    if (((GroupAttribute)groupAttribute).Semantics == GroupSemanticsType.Bundling)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A value indicating whether RTCP multiplexing is supported.
        /// </summary>
        public bool RtcpMultiplexingSupported
        {
            get
            {
                // A bundle-only attribute counts as multiplexed RTCP here, so the getter is true
                // with either an rtcp-mux or a bundle-only attribute stored.
                bool result = GetRtcpMultiplexingSupportFromCollection(_MediaAttributes);

                if (!result)
                {
                    result = GetBundleOnlyAttributeFromCollection(_MediaAttributes) != null;
                }

                return result;
            }
            set
            {
                // The setter looks only at rtcp-mux, not at bundle-only. Setting false therefore
                // removes rtcp-mux, yet the getter still returns true while a bundle-only
                // attribute remains.
                bool existingValue = GetRtcpMultiplexingSupportFromCollection(_MediaAttributes);
                if (value)
                {
                    if (!existingValue)
                    {
                        // Added through AddMediaAttribute, so MuxAttribute must be registered as
                        // media-level or this setter throws.
                        AddMediaAttribute(new VALMEBEX.IceLink.Sdp.Rtcp.MuxAttribute());
                    }
                }
                else
                {
                    if (existingValue)
                    {
                        // Removes by attribute type rather than by instance.
                        _MediaAttributes.Remove(AttributeType.RtcpMuxAttribute);
                    }
                }
            }
        }

        #endregion

        #region SCTP

        /// <summary>
        /// Gets the SCTP map attribute.
        /// </summary>
        public VALMEBEX.IceLink.Sdp.Sctp.MapAttribute SctpMapAttribute
        {
            get
            {
                // Each SCTP getter returns null when its attribute is absent. The cast assumes
                // that whatever is stored under that attribute type has the matching SCTP class,
                // and otherwise throws InvalidCastException.
                Attribute mediaAttribute = null;
                if (_MediaAttributes.TryGetAttribute(AttributeType.SctpMapAttribute, out mediaAttribute))
                {
                    return (VALMEBEX.IceLink.Sdp.Sctp.MapAttribute)mediaAttribute;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets the SCTP port attribute.
        /// </summary>
        public VALMEBEX.IceLink.Sdp.Sctp.PortAttribute SctpPortAttribute
        {
            get
            {
                Attribute mediaAttribute = null;
                if (_MediaAttributes.TryGetAttribute(AttributeType.SctpPortAttribute, out mediaAttribute))
                {
                    return (VALMEBEX.IceLink.Sdp.Sctp.PortAttribute)mediaAttribute;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets the SCTP max message size attribute.
        /// </summary>
        public VALMEBEX.IceLink.Sdp.Sctp.MaxMessageSizeAttribute SctpMaxMessageSizeAttribute
        {
            get
            {
                Attribute mediaAttribute = null;
                if (_MediaAttributes.TryGetAttribute(AttributeType.SctpMaxMessageSizeAttribute, out mediaAttribute))
                {
                    return (VALMEBEX.IceLink.Sdp.Sctp.MaxMessageSizeAttribute)mediaAttribute;
                }
                else
                {
                    return null;
                }
            }
        }

        #endregion

        #region Direction/Muting

        /// <summary>
        /// Gets or sets the stream direction.
        /// </summary>
        public StreamDirection StreamDirection
        {
            get
            {
                // Reads StreamDirection.Unset when no direction attribute is stored.
                return GetStreamDirectionFromCollection(_MediaAttributes);
            }
            set
            {
                // ReplaceAttribute is used here instead of AddMediaAttribute, so the registration
                // checks in AddMediaAttribute do not run for this path.
                var directionAttribute = DirectionAttribute.GenerateDirectionAttribute(value);
                _MediaAttributes.ReplaceAttribute(directionAttribute);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the media is muted.
        /// </summary>
        public bool IsMuted
        {
            get
            {
                return GetIsMutedFromCollection(_MediaAttributes);
            }
            set
            {
                // True installs a fresh muted attribute through ReplaceAttribute. False removes
                // every muted attribute found, so a description read back afterwards reports not
                // muted.
                if (value)
                {
                    var mutedAttribute = new MutedAttribute(value);
                    _MediaAttributes.ReplaceAttribute(mutedAttribute);
                }
                else
                {
                    Attribute[] mutedAttributes = null;
                    if (_MediaAttributes.TryGetAttributes(AttributeType.MutedAttribute, out mutedAttributes))
                    {
                        foreach (var mutedAttribute in mutedAttributes)
                        {
                            // For muted attributes RemoveMediaAttribute falls through to a plain
                            // collection removal.
                            RemoveMediaAttribute(mutedAttribute);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a null collection and reports Unset. Most other static helpers here dereference
        /// the collection directly and would throw NullReferenceException on null.
        /// </summary>
        internal static StreamDirection GetStreamDirectionFromCollection(AttributeCollection attributes)
        {
            if (attributes != null)
            {
                Attribute mediaAttribute = null;
                if (attributes.TryGetAttribute(AttributeType.DirectionAttribute, out mediaAttribute))
                {
                    return ((DirectionAttribute)mediaAttribute).StreamDirection;
                }
            }
            return StreamDirection.Unset;
        }

        /// <summary>
        /// The presence of a muted attribute alone means muted; the attribute's own value is not
        /// read. A null collection reads as not muted.
        /// </summary>
        internal static bool GetIsMutedFromCollection(AttributeCollection attributes)
        {
            if (attributes != null)
            {
                Attribute mediaAttribute = null;
                if (attributes.TryGetAttribute(AttributeType.MutedAttribute, out mediaAttribute))
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Ice

        /// <summary>
        /// Gets the ICE candidate attributes.
        /// </summary>
        /// <returns>The ICE candidate attributes.</returns>
        public Attribute[] GetCandidateAttributes()
        {
            // Gives an empty array, never null, when no candidates are stored. CryptoAttributes
            // behaves differently and returns null.
            Attribute[] candidateAttributes = null;
            if (_MediaAttributes.TryGetAttributes(AttributeType.IceCandidateAttribute, out candidateAttributes))
            {
                return candidateAttributes;
            }
            else
            {
                return new Attribute[0];
            }
        }

        /// <summary>
        /// Gets the ICE option attributes.
        /// </summary>
        /// <returns>The ICE option attributes.</returns>
        public Attribute[] GetIceOptionAttributes()
        {
            return GetIceOptionAttributesFromCollection(_MediaAttributes);
        }

        /// <summary>
        /// Like the other array helpers, returns an empty array instead of null when nothing
        /// matches.
        /// </summary>
        internal static Attribute[] GetIceOptionAttributesFromCollection(AttributeCollection attributes)
        {
            Attribute[] iceOptionAttributes = null;
            if (attributes.TryGetAttributes(AttributeType.IceOptionsAttribute, out iceOptionAttributes))
            {
                return iceOptionAttributes;
            }
            else
            {
                return new Attribute[0];
            }
        }

        internal static Attribute[] GetRtpExtMapAttributesFromCollection(AttributeCollection attributes)
        {
            Attribute[] rtpExtMapAttributes = null;
            if (attributes.TryGetAttributes(AttributeType.RtpExtMapAttribute, out rtpExtMapAttributes))
            {
                return rtpExtMapAttributes;
            }
            else
            {
                return new Attribute[0];
            }
        }

        /// <summary>
        /// Returns the first bundle-only attribute, or null; any further ones are ignored.
        /// </summary>
        internal static Attribute GetBundleOnlyAttributeFromCollection(AttributeCollection attributes)
        {
            Attribute[] bundleOnlyAttributes = null;
            if (attributes.TryGetAttributes(AttributeType.BundleOnlyAttribute, out bundleOnlyAttributes))
            {
                if (bundleOnlyAttributes.Length > 0)
                {
                    return bundleOnlyAttributes[0];
                }
            }
            return null;
        }

        /// <summary>
        /// Gets or sets the RTCP attribute.
        /// </summary>
        public VALMEBEX.IceLink.Sdp.Rtcp.Attribute RtcpAttribute
        {
            get
            {
                Attribute mediaAttribute = null;
                if (_MediaAttributes.TryGetAttribute(AttributeType.RtcpAttribute, out mediaAttribute))
                {
                    return (VALMEBEX.IceLink.Sdp.Rtcp.Attribute)mediaAttribute;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                // Goes straight to ReplaceAttribute, bypassing AddMediaAttribute's registration
                // checks.
                _MediaAttributes.ReplaceAttribute(value);
            }
        }

        /// <summary>
        /// Gets the ICE fingerprint attribute.
        /// </summary>
        public VALMEBEX.IceLink.Sdp.Ice.FingerprintAttribute FingerprintAttribute
        {
            get
            {
                return GetFingerprintAttributeFromCollection(_MediaAttributes);
            }
        }

        internal static VALMEBEX.IceLink.Sdp.Ice.FingerprintAttribute GetFingerprintAttributeFromCollection(AttributeCollection attributes)
        {
            Attribute mediaAttribute = null;
            if (attributes.TryGetAttribute(AttributeType.IceFingerprintAttribute, out mediaAttribute))
            {
                return (VALMEBEX.IceLink.Sdp.Ice.FingerprintAttribute)mediaAttribute;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A value indicating whether the media supports ICE.
        /// </summary>
        public bool SupportsIce
        {
            get
            {
                return GetSupportsIceFromCollection(_MediaAttributes);
            }
        }

        /// <summary>
        /// Both the ufrag and the password attribute must be present in the same collection; either
        /// alone gives false. Their values are not inspected.
        /// </summary>
        internal static bool GetSupportsIceFromCollection(AttributeCollection attributes)
        {
            if (GetIceUfragAttributeFromCollection(attributes) != null && GetIcePasswordAttributeFromCollection(attributes) != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the ICE usernam fragment attribute.
        /// </summary>
        public VALMEBEX.IceLink.Sdp.Ice.UfragAttribute IceUfragAttribute
        {
            get
            {
                return GetIceUfragAttributeFromCollection(_MediaAttributes);
            }
        }

        internal static VALMEBEX.IceLink.Sdp.Ice.UfragAttribute GetIceUfragAttributeFromCollection(AttributeCollection attributes)
        {
            Attribute mediaAttribute = null;
            if (attributes.TryGetAttribute(AttributeType.IceUfragAttribute, out mediaAttribute))
            {
                return (VALMEBEX.IceLink.Sdp.Ice.UfragAttribute)mediaAttribute;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the ICE password attribute.
        /// </summary>
        public VALMEBEX.IceLink.Sdp.Ice.PasswordAttribute IcePasswordAttribute
        {
            get
            {
                return GetIcePasswordAttributeFromCollection(_MediaAttributes);
            }
        }

        internal static VALMEBEX.IceLink.Sdp.Ice.PasswordAttribute GetIcePasswordAttributeFromCollection(AttributeCollection attributes)
        {
            Attribute mediaAttribute = null;
            if (attributes.TryGetAttribute(AttributeType.IcePasswordAttribute, out mediaAttribute))
            {
                return (VALMEBEX.IceLink.Sdp.Ice.PasswordAttribute)mediaAttribute;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Always returns an array, empty when the collection holds no group attributes.
        /// </summary>
        internal static GroupAttribute[] GetGroupAttributesFromCollection(AttributeCollection collection)
        {
            Attribute[] groupAttributes = null;
            List<GroupAttribute> groups = new List<GroupAttribute>();
            if (collection.TryGetAttributes(AttributeType.GroupAttribute, out groupAttributes))
            {
                foreach (GroupAttribute groupAttribute in groupAttributes)
                {
                    groups.Add(groupAttribute);
                }
            }
            return groups.ToArray();
        }

        /// <summary>
        /// Gets or sets the ICE setup attribute.
        /// </summary>
        public SetupAttribute SetupAttribute
        {
            get
            {
                return GetSetupAttributeFromCollection(_MediaAttributes);
            }
            set
            {
                // As with the RTCP attribute, the value is handed directly to ReplaceAttribute.
                _MediaAttributes.ReplaceAttribute(value);
            }
        }

        #endregion

        #region Quality

        /// <summary>
        /// Gets or sets the quality attribute.
        /// </summary>
        public QualityAttribute QualityAttribute
        {
            get
            {
                return GetQualityAttributeFromCollection(_MediaAttributes);
            }
            set
            {
                _MediaAttributes.ReplaceAttribute(value);
            }
        }

        /// <summary>
        /// Updates the quality attribute's value.
        /// </summary>
        public void UpdateQualityAttributeValue(int quality)
        {
            // The cast to byte keeps only the low 8 bits in the default unchecked context, so
            // passing 300 stores 44 and passing -1 stores 255.
            _MediaAttributes.ReplaceAttribute(new QualityAttribute((byte)quality));
        }

        internal static SetupAttribute GetSetupAttributeFromCollection(AttributeCollection attributes)
        {
            Attribute mediaAttribute = null;
            if (attributes.TryGetAttribute(AttributeType.SetupAttribute, out mediaAttribute))
            {
                return (SetupAttribute)mediaAttribute;
            }
            else
            {
                return null;
            }
        }

        internal static QualityAttribute GetQualityAttributeFromCollection(AttributeCollection attributes)
        {
            Attribute mediaAttribute = null;
            if (attributes.TryGetAttribute(AttributeType.QualityAttribute, out mediaAttribute))
            {
                return (QualityAttribute)mediaAttribute;
            }
            else
            {
                return null;
            }
        }

        #endregion

        #region DTLS Crypto

        /// <summary>
        /// Gets the crypto attributes.
        /// </summary>
        /// <returns>The crypto attributes.</returns>
        public CryptoAttribute[] CryptoAttributes
        {
            get
            {
                return GetCryptoAttributesFromCollection(_MediaAttributes);
            }
        }

        /// <summary>
        /// Returns null, not an empty array, when no crypto attributes are stored, so callers must
        /// check for null before iterating.
        /// </summary>
        internal static CryptoAttribute[] GetCryptoAttributesFromCollection(AttributeCollection attributes)
        {
            Attribute[] cryptoAttributes = null;
            if (attributes.TryGetAttributes(AttributeType.CryptoAttribute, out cryptoAttributes))
            {
                // Copies into a typed array of the same length, preserving the collection's order.
                CryptoAttribute[] typedCryptoAttributes = new CryptoAttribute[cryptoAttributes.Length];
                int cnt = 0;
                foreach (var cryptoAttribute in cryptoAttributes)
                {
                    typedCryptoAttributes[cnt] = (CryptoAttribute)cryptoAttribute;
                    cnt++;
                }
                return typedCryptoAttributes;
            }
            else
            {
                return null;
            }
        }

        #endregion

        #region RTP

        /// <summary>
        /// Gets the rtpmap attribute corresponding to 
        /// the specified payload type.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        /// <returns>Relevant rtpmap attribute, if found.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.MapAttribute GetRtpMapAttribute(int payloadType)
        {
            // The index is discarded; only the attribute is returned.
            int unused = -1;
            return GetRtpMapAttribute(payloadType, out unused);
        }

        /// <summary>
        /// Gets the rtpmap attribute corresponding to 
        /// the specified payload type.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        /// <param name="rtpMapAttributeIndex">Index of the RTP map attribute within all media attributes, if found.</param>
        /// <returns>Relevant rtpmap attribute, if found.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.MapAttribute GetRtpMapAttribute(int payloadType, out int rtpMapAttributeIndex)
        {
            // The reported index is a position within the array from GetRtpMapAttributes, which
            // counts only rtpmap attributes, not among all media attributes. It stays -1 when
            // nothing matches, and the first match wins when payload types repeat.
            rtpMapAttributeIndex = -1;

            VALMEBEX.IceLink.Sdp.Rtp.MapAttribute[] rtpMapAttributes = GetRtpMapAttributes();
            VALMEBEX.IceLink.Sdp.Rtp.MapAttribute result = null;

            for (int i = 0; i < rtpMapAttributes.Length; i++)
            {
                result = rtpMapAttributes[i];
                if (result.PayloadType == payloadType)
                {
                    rtpMapAttributeIndex = i;
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the rtpmap attribute corresponding to the specified 
        /// format name and clock rate.
        /// </summary>
        /// <param name="formatName">Format name.</param>
        /// <param name="clockRate">Clock rate.</param>
        /// <returns>Relevant rtpmap attribute, if found.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.MapAttribute GetRtpMapAttribute(string formatName, int clockRate)
        {
            // Null format parameters match only rtpmaps whose FormatParameters is also null,
            // because string == treats null as equal only to null.
            return GetRtpMapAttribute(formatName, clockRate, null);
        }

        /// <summary>
        /// Gets the rtpmap attribute corresponding to the specified 
        /// format name, clock rate, and format parameters.
        /// </summary>
        /// <param name="formatName">Format name.</param>
        /// <param name="clockRate">Clock rate.</param>
        /// <param name="formatParameters">Format parameters.</param>
        /// <returns>Relevant rtpmap attribute, if found.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.MapAttribute GetRtpMapAttribute(string formatName, int clockRate, string formatParameters)
        {
            int unused = -1;
            return GetRtpMapAttribute(formatName, clockRate, formatParameters, out unused);
        }

        /// <summary>
        /// Gets the rtpmap attribute corresponding to the specified 
        /// format name, clock rate, and format parameters.
        /// </summary>
        /// <param name="formatName">Format name.</param>
        /// <param name="clockRate">Clock rate.</param>
        /// <param name="formatParameters">Format parameters.</param>
        /// <param name="rtpMapAttributeIndex">Index of the RTP map attribute within all media attributes, if found.</param>
        /// <returns>Relevant rtpmap attribute, if found.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.MapAttribute GetRtpMapAttribute(string formatName, int clockRate, string formatParameters, out int rtpMapAttributeIndex)
        {
            rtpMapAttributeIndex = -1;

            VALMEBEX.IceLink.Sdp.Rtp.MapAttribute[] rtpMapAttributes = GetRtpMapAttributes();
            VALMEBEX.IceLink.Sdp.Rtp.MapAttribute result = null;

            for (int i = 0; i < rtpMapAttributes.Length; i++)
            {
                result = rtpMapAttributes[i];
                // All three fields must match exactly. String == is ordinal and case-sensitive, so
                // "OPUS" will not match "opus", unlike PurgeFormat's case-insensitive comparison.
                if (result.FormatName == formatName && result.ClockRate == clockRate && result.FormatParameters == formatParameters)
                {
                    rtpMapAttributeIndex = i;
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the rtpmap attributes on this instance.
        /// </summary>
        /// <returns>RTP map attributes.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.MapAttribute[] GetRtpMapAttributes()
        {
            // Follows the collection's order for rtpmap attributes and returns an empty array,
            // never null, when there are none.
            List<VALMEBEX.IceLink.Sdp.Rtp.MapAttribute> result = new List<VALMEBEX.IceLink.Sdp.Rtp.MapAttribute>();
            Attribute[] attributes = null;

            if (_MediaAttributes.TryGetAttributes(AttributeType.RtpMapAttribute, out attributes))
            {
                foreach (Attribute attribute in attributes)
                {
                    result.Add((VALMEBEX.IceLink.Sdp.Rtp.MapAttribute)attribute);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Gets the rtpmap attributes implied by this instance's format list.
        /// </summary>
        /// <returns>RTP map attributes.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.MapAttribute[] GetPreferredRtpMapAttributes()
        {
            var media = Media;
            if (media == null)
            {
                return new VALMEBEX.IceLink.Sdp.Rtp.MapAttribute[0];
            }

            List<VALMEBEX.IceLink.Sdp.Rtp.MapAttribute> result = new List<VALMEBEX.IceLink.Sdp.Rtp.MapAttribute>();

            // Splits the media line's format list on single spaces and keeps only tokens that
            // parse as integers. Each is looked up among this description's rtpmaps first, then
            // through Rtp.MapAttribute.GetIanaMapAttribute. Example: "111 0" with an rtpmap only
            // for 111 gives that rtpmap, followed by whatever GetIanaMapAttribute returns for 0.
            string formatDescription = media.FormatDescription;
            if (formatDescription != null)
            {
                foreach (string formatName in formatDescription.Split(' '))
                {
                    int payloadType = 0;
                    if (ParseAssistant.TryParseIntegerValue(formatName, out payloadType))
                    {
                        result.Add(GetRtpMapAttribute(payloadType) ?? VALMEBEX.IceLink.Sdp.Rtp.MapAttribute.GetIanaMapAttribute(payloadType));
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Gets the RTP header extension map attributes.
        /// </summary>
        /// <returns>RTP header extension map attributes.</returns>
        public Attribute[] GetRtpExtMapAttributes()
        {
            Attribute[] val = null;
            // The boolean result is ignored; a null out value is treated as "none stored".
            _MediaAttributes.TryGetAttributes(AttributeType.RtpExtMapAttribute, out val);
            if (val != null)
            {
                return val;
            }
            else
            {
                // An ExtMapAttribute array returned as Attribute[] by array covariance. Storing a
                // non-ExtMap attribute into it would throw ArrayTypeMismatchException.
                return new Sdp.Rtp.ExtMapAttribute[] {};
            }
        }

        /// <summary>
        /// Gets the rtpmap attributes corresponding to the specified 
        /// format name, clock rate, and format parameters.
        /// </summary>
        /// <param name="formatName">Format name.</param>
        /// <param name="clockRate">Clock rate.</param>
        /// <param name="formatParameters">Format parameters.</param>
        /// <returns>Relevant rtpmap attributes, if found.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.MapAttribute[] GetRtpMapAttributes(string formatName, int clockRate, string formatParameters)
        {
            // The indices are discarded; only the matching attributes are returned.
            int[] unused = new int[0];
            return GetRtpMapAttributes(formatName, clockRate, formatParameters, out unused);
        }

        /// <summary>
        /// Gets the rtpmap attributes corresponding to the specified 
        /// format name, clock rate, and format parameters.
        /// </summary>
        /// <param name="formatName">Format name.</param>
        /// <param name="clockRate">Clock rate.</param>
        /// <param name="formatParameters">Format parameters.</param>
        /// <param name="rtpMapAttributeIndices">Indices of the RTP map attributes within all media attributes, if found.</param>
        /// <returns>Relevant rtpmap attributes, if found.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.MapAttribute[] GetRtpMapAttributes(string formatName, int clockRate, string formatParameters, out int[] rtpMapAttributeIndices)
        {
            // Unlike the single-result overload, every match is collected. Each index is the
            // position within the rtpmap-only array, and the indices line up one to one with the
            // returned attributes.
            VALMEBEX.IceLink.Sdp.Rtp.MapAttribute[] rtpMapAttributes = GetRtpMapAttributes();
            VALMEBEX.IceLink.Sdp.Rtp.MapAttribute result = null;

            List<VALMEBEX.IceLink.Sdp.Rtp.MapAttribute> matchingRtpMapAttributes = new List<VALMEBEX.IceLink.Sdp.Rtp.MapAttribute>();
            List<int> indices = new List<int>();
            for (int i = 0; i < rtpMapAttributes.Length; i++)
            {
                result = rtpMapAttributes[i];
                if (result.FormatName == formatName && result.ClockRate == clockRate && result.FormatParameters == formatParameters)
                {
                    matchingRtpMapAttributes.Add(result);
                    indices.Add(i);
                }
            }

            // No match gives two empty arrays, never null.
            if (indices.Count == 0)
            {
                rtpMapAttributeIndices = new int[0];
                return new VALMEBEX.IceLink.Sdp.Rtp.MapAttribute[0];
            }

            rtpMapAttributeIndices = new int[indices.Count];
            for (int i = 0; i < indices.Count; i++)
            {
                rtpMapAttributeIndices[i] = indices[i];
            }

            return matchingRtpMapAttributes.ToArray();
        }

        /// <summary>
        /// Gets the packet time attribute.
        /// </summary>
        /// <returns>The packet time attribute.</returns>
        public PacketTimeAttribute GetPacketTimeAttribute()
        {
            Attribute packetTimeAttribute = null;
            if (_MediaAttributes.TryGetAttribute(AttributeType.PacketTimeAttribute, out packetTimeAttribute))
            {
                return (PacketTimeAttribute)packetTimeAttribute;
            }
            return null;
        }

        /// <summary>
        /// Gets the format parameters attribute.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        /// <returns>Format parameters attribute, if found.</returns>
        public FormatParametersAttribute GetFormatParametersAttribute(int payloadType)
        {
            // Only the first rtpmap with this payload type is consulted, and its linked fmtp is
            // returned. An orphaned fmtp is not found here.
            Attribute[] rtpMapAttributes = null;
            if (_MediaAttributes.TryGetAttributes(AttributeType.RtpMapAttribute, out rtpMapAttributes))
            {
                if (rtpMapAttributes != null)
                {
                    foreach (var attribute in rtpMapAttributes)
                    {
                        var rtpMapAttribute = (VALMEBEX.IceLink.Sdp.Rtp.MapAttribute)attribute;
                        if (rtpMapAttribute.PayloadType == payloadType)
                        {
                            return rtpMapAttribute.RelatedFormatParametersAttribute;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the RTCP feedback attribute.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        /// <param name="type">Type.</param>
        /// <param name="subType">Subtype.</param>
        /// <returns>RTCP feedback attribute, if found.</returns>
        public VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute GetRtcpFeedbackAttribute(int payloadType, string type, string subType)
        {
            Attribute[] rtpMapAttributes = null;
            if (_MediaAttributes.TryGetAttributes(AttributeType.RtpMapAttribute, out rtpMapAttributes))
            {
                foreach (var attribute in rtpMapAttributes)
                {
                    var rtpMapAttribute = (VALMEBEX.IceLink.Sdp.Rtp.MapAttribute)attribute;
                    if (rtpMapAttribute.PayloadType == payloadType)
                    {
                        // Only the first rtpmap with this payload type is asked; later rtpmaps
                        // sharing that payload type are not searched, even if this one has no
                        // matching feedback.
                        return rtpMapAttribute.GetRelatedRtcpFeedbackAttribute(payloadType, type, subType);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the NACK feedback attribute.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        /// <returns>NACK feedback attribute, if found.</returns>
        public VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute GetNackFeedbackAttribute(int payloadType)
        {
            // Passes a null subtype; how null is matched against stored subtypes is decided by
            // GetRelatedRtcpFeedbackAttribute.
            return GetRtcpFeedbackAttribute(payloadType, VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttributeType.Nack, null);
        }

        /// <summary>
        /// Gets the NACK PLI feedback attribute.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        /// <returns>NACK feedback attribute, if found.</returns>
        public VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute GetNackPliFeedbackAttribute(int payloadType)
        {
            return GetRtcpFeedbackAttribute(payloadType, VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttributeType.Nack, VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttributeSubType.Pli);
        }

        /// <summary>
        /// Gets the NACK SLI feedback attribute.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        /// <returns>NACK feedback attribute, if found.</returns>
        public VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute GetNackSliFeedbackAttribute(int payloadType)
        {
            return GetRtcpFeedbackAttribute(payloadType, VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttributeType.Nack, VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttributeSubType.Sli);
        }

        /// <summary>
        /// Gets the NACK RPSI feedback attribute.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        /// <returns>NACK feedback attribute, if found.</returns>
        public VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute GetNackRpsiFeedbackAttribute(int payloadType)
        {
            return GetRtcpFeedbackAttribute(payloadType, VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttributeType.Nack, VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttributeSubType.Rpsi);
        }

        /// <summary>
        /// Gets the CCM FIR feedback attribute.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        /// <returns>CCM feedback attribute, if found.</returns>
        public VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute GetCcmFirFeedbackAttribute(int payloadType)
        {
            // Like the NACK helpers, this one only fixes the type and subtype strings passed to
            // GetRtcpFeedbackAttribute.
            return GetRtcpFeedbackAttribute(payloadType, VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttributeType.Ccm, VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttributeSubType.Fir);
        }

        /// <summary>
        /// Gets the CCM LRR feedback attribute.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        /// <returns>CCM feedback attribute, if found.</returns>
        public VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute GetCcmLrrFeedbackAttribute(int payloadType)
        {
            return GetRtcpFeedbackAttribute(payloadType, VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttributeType.Ccm, VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttributeSubType.Lrr);
        }

        /// <summary>
        /// Gets the content attribute.
        /// </summary>
        /// <returns>The content attribute.</returns>
        public ContentAttribute GetContentAttribute()
        {
            Attribute contentAttribute = null;
            if (_MediaAttributes.TryGetAttribute(AttributeType.ContentAttribute, out contentAttribute))
            {
                return (ContentAttribute)contentAttribute;
            }
            return null;
        }

        /// <summary>
        /// Gets the max packet time attribute.
        /// </summary>
        /// <returns>The max packet time attribute.</returns>
        public MaxPacketTimeAttribute GetMaxPacketTimeAttribute()
        {
            Attribute maximumPacketTimeAttribute = null;
            if (_MediaAttributes.TryGetAttribute(AttributeType.MaxPacketTimeAttribute, out maximumPacketTimeAttribute))
            {
                return (MaxPacketTimeAttribute)maximumPacketTimeAttribute;
            }
            return null;
        }

        /// <summary>
        /// Gets the media stream identifier attribute.
        /// </summary>
        public MediaStreamIdAttribute GetMediaStreamIdentifierAttribute()
        {
            Attribute mediaStreamIdentifierAttribute = null;
            if (_MediaAttributes.TryGetAttribute(AttributeType.MediaStreamIdAttribute, out mediaStreamIdentifierAttribute))
            {
                return (MediaStreamIdAttribute)mediaStreamIdentifierAttribute;
            }
            return null;
        }

        /// <summary>
        /// Gets the simulcast attribute.
        /// </summary>
        /// <returns>The simulcast attribute.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.SimulcastAttribute GetSimulcastAttribute()
        {
            Attribute simulcastAttribute = null;
            if (_MediaAttributes.TryGetAttribute(AttributeType.SimulcastAttribute, out simulcastAttribute))
            {
                return (VALMEBEX.IceLink.Sdp.Rtp.SimulcastAttribute)simulcastAttribute;
            }
            return null;
        }

        /// <summary>
        /// Gets the RTP RID attribute corresponding to the
        /// specified RID.
        /// </summary>
        /// <param name="rid">The restriction identifier to match.</param>
        /// <returns>The RTP RID attribute.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.RidAttribute GetRidAttribute(string rid)
        {
            Attribute[] ridAttributes = null;
            if (_MediaAttributes.TryGetAttributes(AttributeType.RtpRidAttribute, out ridAttributes))
            {
                // The typed loop variable casts each element, so anything stored under the RID
                // type must be an Rtp.RidAttribute.
                foreach (VALMEBEX.IceLink.Sdp.Rtp.RidAttribute ridAttribute in ridAttributes)
                {
                    // Ordinal, case-sensitive equality; the first RID attribute with that id is
                    // returned.
                    if (ridAttribute.Id == rid)
                    {
                        return ridAttribute;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the RTP RID attributes.
        /// </summary>
        /// <returns>The RTP RID attributes.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.RidAttribute[] GetRidAttributes()
        {
            var ridAttributes = new List<VALMEBEX.IceLink.Sdp.Rtp.RidAttribute>();
            Attribute[] attributes = null;
            if (_MediaAttributes.TryGetAttributes(AttributeType.RtpRidAttribute, out attributes))
            {
                foreach (Attribute attribute in attributes)
                {
                    ridAttributes.Add((VALMEBEX.IceLink.Sdp.Rtp.RidAttribute)attribute);
                }
            }
            return ridAttributes.ToArray();
        }

        /// <summary>
        /// Gets the RTP RID attributes.
        /// </summary>
        /// <param name="direction">Direction to match.</param>
        /// <returns>The RTP RID attributes.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.RidAttribute[] GetRidAttributes(string direction)
        {
            var ridAttributes = new List<VALMEBEX.IceLink.Sdp.Rtp.RidAttribute>();
            foreach (VALMEBEX.IceLink.Sdp.Rtp.RidAttribute ridAttribute in GetRidAttributes())
            {
                // Direction is compared as a plain string, so it must match exactly.
                if (ridAttribute.Direction == direction)
                {
                    ridAttributes.Add(ridAttribute);
                }
            }
            return ridAttributes.ToArray();
        }

        /// <summary>
        /// Gets the RTP SSRC attributes.
        /// </summary>
        /// <returns>The RTP SSRC attributes.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute[] GetSsrcAttributes()
        {
            Attribute[] val = null;
            // The boolean result is ignored; a null out value simply yields an empty array.
            _MediaAttributes.TryGetAttributes(AttributeType.RtpSsrcAttribute, out val);
            var res = new List<VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute>();
            if (val != null)
            {
                foreach (Attribute att in val)
                {
                    res.Add((VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute)att);
                }
            }
            return res.ToArray();
        }

        /// <summary>
        /// Gets the RTP SSRC attributes.
        /// </summary>
        /// <param name="name">Name to match.</param>
        /// <returns>The RTP SSRC attributes.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute[] GetSsrcAttributes(string name)
        {
            var ssrcAttributes = new List<VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute>();
            foreach (VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute ssrcAttribute in GetSsrcAttributes())
            {
                if (ssrcAttribute.Name == name)
                {
                    ssrcAttributes.Add(ssrcAttribute);
                }
            }
            return ssrcAttributes.ToArray();
        }

        /// <summary>
        /// Gets the RTP SSRC group attributes.
        /// </summary>
        /// <returns>The RTP SSRC group attributes.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.SsrcGroupAttribute[] GetSsrcGroupAttributes()
        {
            Attribute[] val = null;
            _MediaAttributes.TryGetAttributes(AttributeType.RtpSsrcGroupAttribute, out val);
            var res = new List<VALMEBEX.IceLink.Sdp.Rtp.SsrcGroupAttribute>();
            if (val != null)
            {
                foreach (Attribute att in val)
                {
                    res.Add((VALMEBEX.IceLink.Sdp.Rtp.SsrcGroupAttribute)att);
                }
            }
            return res.ToArray();
        }

        /// <summary>
        /// Returns an array of SSRCs found within a group
        /// matching the specified semantics.
        /// </summary>
        /// <returns>An array of long.</returns>
        public long[] GetSsrcGroupSsrcs(string semantics)
        {
            // The first group with matching semantics wins, and null, not an empty array, means no
            // group matched.
            foreach (VALMEBEX.IceLink.Sdp.Rtp.SsrcGroupAttribute ssrcGroup in GetSsrcGroupAttributes())
            {
                if (ssrcGroup.Semantics == semantics)
                {
                    return ssrcGroup.SynchronizationSources;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the RTP SSRC attributes.
        /// </summary>
        /// <param name="ssrc">Source to match.</param>
        /// <returns>The RTP SSRC attributes.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute[] GetSsrcAttributes(long ssrc)
        {
            var ssrcAttributes = new List<VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute>();
            foreach (VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute ssrcAttribute in GetSsrcAttributes())
            {
                if (ssrcAttribute.SynchronizationSource == ssrc)
                {
                    ssrcAttributes.Add(ssrcAttribute);
                }
            }
            return ssrcAttributes.ToArray();
        }

        /// <summary>
        /// Gets the RTP SSRC attribute.
        /// </summary>
        /// <param name="ssrc">Source to match.</param>
        /// <param name="name">Name to match.</param>
        /// <returns>The RTP SSRC attribute.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute GetSsrcAttribute(long ssrc, string name)
        {
            // Returns the first attribute that matches both ssrc and name, or null.
            var ssrcAttributes = GetSsrcAttributes(ssrc, name);
            for (int i = 0; i < ssrcAttributes.Length; i++)
            {
                return ssrcAttributes[i];
            }
            return null;
        }

        /// <summary>
        /// Gets the RTP SSRC attributes.
        /// </summary>
        /// <param name="ssrc">Source to match.</param>
        /// <param name="name">Name to match.</param>
        /// <returns>The RTP SSRC attributes.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute[] GetSsrcAttributes(long ssrc, string name)
        {
            var ssrcAttributes = new List<VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute>();
            // Filters in two steps: by synchronization source first, then by exact name.
            foreach (VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute ssrcAttribute in GetSsrcAttributes(ssrc))
            {
                if (ssrcAttribute.Name == name)
                {
                    ssrcAttributes.Add(ssrcAttribute);
                }
            }
            return ssrcAttributes.ToArray();
        }

        /// <summary>
        /// Gets the RTP SSRC attribute.
        /// </summary>
        /// <param name="ssrc">Source to match.</param>
        /// <param name="name">Name to match.</param>
        /// <param name="value">Value to match.</param>
        /// <returns>The RTP SSRC attribute.</returns>
        public VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute GetSsrcAttribute(long ssrc, string name, string value)
        {
            // Adds an exact value match to the ssrc and name filters and returns the first hit.
            foreach (VALMEBEX.IceLink.Sdp.Rtp.SsrcAttribute ssrcAttribute in GetSsrcAttributes(ssrc, name))
            {
                if (ssrcAttribute.Value == value)
                {
                    return ssrcAttribute;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets a format parameter value.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        /// <param name="formatParameterName">Format parameter name.</param>
        /// <returns>Format parameter value, if found.</returns>
        public string GetFormatParameterValue(int payloadType, string formatParameterName)
        {
            // Returns null when no rtpmap has this payload type.
            VALMEBEX.IceLink.Sdp.Rtp.MapAttribute rtpMapAttribute = GetRtpMapAttribute(payloadType);

            if (rtpMapAttribute == null)
            {
                return null;
            }

            FormatParametersAttribute formatParametersAttribute = rtpMapAttribute.RelatedFormatParametersAttribute;

            if (formatParametersAttribute == null)
            {
                // The fallback reads the same link from the first rtpmap with this payload type,
                // so it can only find something when several rtpmaps share the payload type.
                formatParametersAttribute = GetFormatParametersAttribute(payloadType);
                if (formatParametersAttribute == null)
                {
                    return null;
                }

                // Caches the found fmtp on this rtpmap so later calls take the fast path.
                rtpMapAttribute.RelatedFormatParametersAttribute = formatParametersAttribute;
            }
            
            string formatParameterValue = null;
            // The boolean result is ignored, so the return value is whatever
            // TryGetFormatSpecificParameter assigns to its out argument.
            formatParametersAttribute.TryGetFormatSpecificParameter(formatParameterName, out formatParameterValue);

            return formatParameterValue;
        }

        /// <summary>
        /// Sets a format parameter.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        /// <param name="formatParameterName">Format parameter name.</param>
        /// <param name="formatParameterValue">Format parameter value.</param>
        /// <returns>True if the format parameter was set, otherwise false.</returns>
        public bool SetFormatParameterValue(int payloadType, string formatParameterName, string formatParameterValue)
        {
            int rtpMapAttributeIndex = -1;
            VALMEBEX.IceLink.Sdp.Rtp.MapAttribute rtpMapAttribute = GetRtpMapAttribute(payloadType, out rtpMapAttributeIndex);

            // False only when no rtpmap carries this payload type; every other path ends by
            // setting the parameter.
            if (rtpMapAttribute == null)
            {
                return false;
            }

            FormatParametersAttribute formatParametersAttribute = rtpMapAttribute.RelatedFormatParametersAttribute;

            if (formatParametersAttribute == null)
            {
                formatParametersAttribute = GetFormatParametersAttribute(payloadType);
                if (formatParametersAttribute == null)
                {
                    // Creates a new fmtp for the payload type. Passing it to InsertMediaAttribute,
                    // which calls AddMediaAttribute, links it to every rtpmap with this payload
                    // type, including this one.
                    formatParametersAttribute = new FormatParametersAttribute(payloadType);

                    InsertMediaAttribute(formatParametersAttribute, rtpMapAttributeIndex + 1);
                }

                rtpMapAttribute.RelatedFormatParametersAttribute = formatParametersAttribute;
            }

            // Sets the value on the linked fmtp, so ToString writes it on the fmtp line that
            // follows this rtpmap.
            formatParametersAttribute.SetFormatSpecificParameter(formatParameterName, formatParameterValue);
            return true;
        }

        /// <summary>
        /// Removes a named format from the SDP.
        /// </summary>
        /// <param name="name">MIME name.</param>
        public bool PurgeFormat(string name)
        {
            // -1 acts as a wildcard for clock rate and, in the overload below, for channel count.
            return PurgeFormat(name, -1);
        }

        /// <summary>
        /// Removes a named format from the SDP.
        /// </summary>
        /// <param name="name">MIME name.</param>
        /// <param name="clockRate">Clock rate.</param>
        public bool PurgeFormat(string name, int clockRate)
        {
            return PurgeFormat(name, clockRate, -1);
        }

        /// <summary>
        /// Removes a named format from the SDP.
        /// </summary>
        /// <param name="name">MIME name.</param>
        /// <param name="clockRate">Clock rate.</param>
        /// <param name="channelCount">Channel count.</param>
        /// <returns>True if the format was purged, otherwise false.</returns>
        public bool PurgeFormat(string name, int clockRate, int channelCount)
        {
            bool result = false;

            foreach (var rtpMapAttribute in GetRtpMapAttributes())
            {
                // The format name is compared ignoring case, so "OPUS" purges "opus".
                if (rtpMapAttribute.FormatName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    if (clockRate == -1 || clockRate == rtpMapAttribute.ClockRate)
                    {
                        // The channel count is compared as text with FormatParameters. Example:
                        // PurgeFormat("opus", 48000, 2) matches an rtpmap whose FormatParameters
                        // is "2", but not one whose FormatParameters is null.
                        if (channelCount == -1 || channelCount.ToString() == rtpMapAttribute.FormatParameters)
                        {
                            // The loop runs over a snapshot taken before any removal; result
                            // becomes true if at least one purge succeeded.
                            if (PurgeRtpMapAttribute(rtpMapAttribute))
                            {
                                result = true;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Removes one rtpmap together with everything tied to it: its feedback and fmtp links, its
        /// entry in the media line's format list, and, recursively, every rtx rtpmap whose fmtp apt
        /// parameter names this payload type. Returns false, changing nothing, when the rtpmap
        /// could not be removed from the collection.
        /// </summary>
        private bool PurgeRtpMapAttribute(VALMEBEX.IceLink.Sdp.Rtp.MapAttribute rtpMapAttribute)
        {
            var media = Media;
            if (media == null)
            {
                return false;
            }

            // The rtpmap is removed first so that the rtx scan at the end, which reads the
            // collection again, no longer sees it.
            if (!RemoveMediaAttribute(rtpMapAttribute))
            {
                return false;
            }

            // The payload type is kept as text because it is compared with format-list tokens and
            // with the apt parameter, both strings.
            string payloadType = rtpMapAttribute.PayloadType.ToString();

            VALMEBEX.IceLink.Sdp.Rtcp.FeedbackAttribute[] rtcpFeedbackAttributes = rtpMapAttribute.RelatedRtcpFeedbackAttributes;
            if (rtcpFeedbackAttributes != null)
            {
                foreach (var rtcpFeedbackAttribute in rtcpFeedbackAttributes)
                {
                    RemoveMediaAttribute(rtcpFeedbackAttribute);
                }
            }

            FormatParametersAttribute formatParametersAttribute = rtpMapAttribute.RelatedFormatParametersAttribute;
            if (formatParametersAttribute != null)
            {
                RemoveMediaAttribute(formatParametersAttribute);
            }

            string formatDescription = media.FormatDescription;
            if (formatDescription != null)
            {
                var preferredPayloadTypes = new List<string>();
                // Rebuilds the format list without this payload type. Example: "96 97 98" purging
                // 96 gives "97 98"; if 97 is rtx with apt=96, the recursive purge drops it too,
                // leaving "98".
                foreach (string formatName in formatDescription.Split(' '))
                {
                    if (formatName != payloadType)
                    {
                        preferredPayloadTypes.Add(formatName);
                    }
                }
                media.FormatDescription = string.Join(" ", preferredPayloadTypes.ToArray());
            }

            // Remove all associated RTX attributes too.
            foreach (var rtpMapAttributeWithPossiblyRtx in GetRtpMapAttributes())
            {
                if (rtpMapAttributeWithPossiblyRtx.FormatName.Equals("rtx", StringComparison.OrdinalIgnoreCase))
                {
                    var formatParametersAttributeWithPossiblyRtx = rtpMapAttributeWithPossiblyRtx.RelatedFormatParametersAttribute;
                    if (formatParametersAttributeWithPossiblyRtx != null)
                    {
                        // apt is compared as a string with the purged payload type, so "96"
                        // matches only the exact text "96".
                        if (formatParametersAttributeWithPossiblyRtx.GetFormatSpecificParameter("apt") == payloadType)
                        {
                            // Each recursive call removes its rtpmap before scanning, so every rtx
                            // rtpmap is purged at most once and the recursion ends.
                            PurgeRtpMapAttribute(rtpMapAttributeWithPossiblyRtx);
                        }
                    }
                    
                }
            }

            return true;
        }

        /// <summary>
        /// Orders the formats based on their names.
        /// </summary>
        /// <param name="names">Names.</param>
        /// <returns>True if the order was set, otherwise false.</returns>
        public bool OrderFormats(string[] names)
        {
            var media = Media;
            if (media == null)
            {
                return false;
            }

            // FormatDescription must be non-null here; Split on null throws
            // NullReferenceException.
            string[] formatNames = media.FormatDescription.Split(' ');

            List<string> payloadTypes = new List<string>();
            List<VALMEBEX.IceLink.Sdp.Rtp.MapAttribute> rtpMapAttributes = new List<VALMEBEX.IceLink.Sdp.Rtp.MapAttribute>();
            // Collects rtpmaps in media-line order. Tokens that are not integers, or that have no
            // rtpmap, are not collected and so are absent from the rebuilt list.
            foreach (string formatName in formatNames)
            {
                int payloadType = 0;
                if (ParseAssistant.TryParseIntegerValue(formatName, out payloadType))
                {
                    VALMEBEX.IceLink.Sdp.Rtp.MapAttribute rtpMapAttribute = GetRtpMapAttribute(payloadType);
                    if (rtpMapAttribute != null)
                    {
                        rtpMapAttributes.Add(rtpMapAttribute);
                    }
                }
            }

            // Set the order based on the supplied candidate names.
            foreach (string candidateName in names)
            {
                // Names are taken in the caller's order; for each name, every rtpmap with that
                // format name, compared ignoring case, is appended in media-line order.
                foreach (var rtpMapAttribute in rtpMapAttributes)
                {
                    if (rtpMapAttribute.FormatName.Equals(candidateName, StringComparison.OrdinalIgnoreCase))
                    {
                        payloadTypes.Add(rtpMapAttribute.PayloadType.ToString());
                    }
                }
            }

            // Add any remaining unreferenced RTP map attributes.
            foreach (var rtpMapAttribute in rtpMapAttributes)
            {
                // Appends each remaining rtpmap in its original order. Example: "0 8 111" with
                // names {"opus"} and 111 being opus gives "111 0 8".
                bool found = false;
                foreach (string payloadType in payloadTypes)
                {
                    if (payloadType == rtpMapAttribute.PayloadType.ToString())
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    payloadTypes.Add(rtpMapAttribute.PayloadType.ToString());
                }
            }

            // Replaces the media line's format list; the rtpmap attributes themselves are not
            // moved within the collection.
            media.FormatDescription = string.Join(" ", payloadTypes.ToArray());

            return true;
        }

        #endregion

        #region Bundling

        /// <summary>
        /// Gets the attributes that fall in the specified attribute category.
        /// </summary>
        /// <returns>Matching attributes.</returns>
        private Attribute[] GetCategoryAttributes(AttributeCategory category)
        {
            // Filters a copy of the collection by MultiplexingCategory. Linked feedback and fmtp
            // attributes are not in the collection, so they are never included.
            List<Attribute> result = new List<Attribute>();
            foreach (Attribute attribute in _MediaAttributes.ToArray())
            {
                if (attribute.MultiplexingCategory == category)
                {
                    result.Add(attribute);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Gets the attributes that should be identical when bundling over Early-SDP.
        /// </summary>
        public Attribute[] IdenticalCategoryAttributes
        {
            get
            {
                return GetCategoryAttributes(AttributeCategory.Identical);
            }
        }

        internal void RemoveIdenticalCategoryAttributes()
        {
            // The category array is built before the loop, so removing from the collection while
            // iterating is allowed.
            foreach (var attribute in IdenticalCategoryAttributes)
            {
                _MediaAttributes.Remove(attribute);
            }
        }

        /// <summary>
        /// Gets the attributes that should be different when bundling over Early-SDP.
        /// </summary>
        public Attribute[] TransportCategoryAttributes
        {
            get
            {
                return GetCategoryAttributes(AttributeCategory.Transport);
            }
        }

        internal void RemoveTransportCategoryAttributes()
        {
            foreach (var attribute in TransportCategoryAttributes)
            {
                _MediaAttributes.Remove(attribute);
            }
        }

        /// <summary>
        /// Removes attributes from the media description in preparation
        /// of adding this media description to a bundle.
        /// </summary>
        public void RemoveBundleCategoryAttributes()
        {
            // Transport attributes go first, then identical ones; each pass reads the category
            // afresh. Rtpmap links to feedback and fmtp attributes are not affected.
            RemoveTransportCategoryAttributes();
            RemoveIdenticalCategoryAttributes();
        }

        #endregion

        #region Adaptation

        /// <summary>
        /// Tries to add the specified content attribute.
        /// </summary>
        /// <param name="contentAttribute">Content attribute.</param>
        /// <returns>True if the content attribute was added, otherwise false.</returns>
        public bool TryAddContentAttribute(ContentAttribute contentAttribute)
        {
            // Only video media accepts a content attribute; a null argument or an existing content
            // attribute makes it return false without throwing.
            if (!IsVideo || contentAttribute == null || GetContentAttribute() != null)
            {
                return false;
            }
            // Goes through AddMediaAttribute, so an unregistered or session-only ContentAttribute
            // type would still throw here.
            AddMediaAttribute(contentAttribute);
            return true;
        }

        #endregion
    }
}
