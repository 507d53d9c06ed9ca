using System;
using System.Collections.Generic;
using System.Text;
using VALMEBEX.IceLink.Sdp.Ice;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents a session description information object.
    /// </summary>
    public class Message
    {
        #region Fields

        /// <summary>
        /// Collections are exposed only as array copies, so callers change them only through the
        /// Add and Remove methods.
        /// </summary>
        private readonly List<Bandwidth> _Bandwidths = new List<Bandwidth>();

        #endregion

        #region Properties

        /// <summary>
        /// Gets the protocol version.
        /// </summary>
        public string ProtocolVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the name of the session.
        /// </summary>
        public string SessionName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the origin.
        /// </summary>
        public Origin Origin
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets and sets the information of the session.
        /// </summary>
        public string SessionInformation
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the uniform resource identifier.
        /// </summary>
        public Uri Uri
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the email address.
        /// </summary>
        public string EmailAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the phone number.
        /// </summary>
        public string PhoneNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the connection data.
        /// </summary>
        public ConnectionData ConnectionData
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the bandwidth informations.
        /// </summary>
        public Bandwidth[] Bandwidths
        {
            get
            {
                // Each read makes a new copy, so changes to the returned array do not affect the
                // message.
                return _Bandwidths.ToArray();
            }
        }

        /// <summary>
        /// Gets the time descriptions.
        /// </summary>
        public TimeDescription[] TimeDescriptions
        {
            get
            {
                return _TimeDescriptions.ToArray();
            }
        }

        /// <summary>
        /// Gets and sets the time zone adjustments.
        /// </summary>
        public TimeZones TimeZoneAdjustments
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the encryption key.
        /// </summary>
        public EncryptionKey EncryptionKey
        {
            get;
            set;
        }

        private readonly AttributeCollection _SessionAttributes = new AttributeCollection();

        /// <summary>
        /// Gets the session attributes.
        /// </summary>
        public Attribute[] SessionAttributes
        {
            get
            {
                return _SessionAttributes.ToArray();
            }
        }

        /// <summary>
        /// Returns the first media section whose mid tag equals the given one, or null if none
        /// match. Sections without a mid attribute are skipped.
        /// </summary>
        internal MediaDescription FindMediaDescription(string mid)
        {
            foreach (MediaDescription sdpMedia in MediaDescriptions)
            {
                // Get MediaStreamIdAttribute.
                MediaStreamIdAttribute mediaStreamIdAttribute = sdpMedia.GetMediaStreamIdentifierAttribute();
                if (mediaStreamIdAttribute != null &&
                    mediaStreamIdAttribute.IdentificationTag == mid)
                {
                    return sdpMedia;
                }
            }
            return null;
        }

        private readonly List<MediaDescription> _MediaDescriptions = new List<MediaDescription>();

        /// <summary>
        /// Gets the media descriptions.
        /// </summary>
        public MediaDescription[] MediaDescriptions
        {
            get
            {
                return _MediaDescriptions.ToArray();
            }
        }

        /// <summary>
        /// Gets the first audio description.
        /// </summary>
        public MediaDescription AudioDescription
        {
            get
            {
                return GetFirstMediaDescription(AudioDescriptions);
            }
        }

        /// <summary>
        /// Gets the audio descriptions.
        /// </summary>
        public MediaDescription[] AudioDescriptions
        {
            get
            {
                return FindMediaDescriptions(VALMEBEX.IceLink.Sdp.MediaType.Audio);
            }
        }

        /// <summary>
        /// Gets the first video description.
        /// </summary>
        public MediaDescription VideoDescription
        {
            get
            {
                return GetFirstMediaDescription(VideoDescriptions);
            }
        }

        /// <summary>
        /// Gets the video descriptions.
        /// </summary>
        public MediaDescription[] VideoDescriptions
        {
            get
            {
                return FindMediaDescriptions(VALMEBEX.IceLink.Sdp.MediaType.Video);
            }
        }

        /// <summary>
        /// Gets the first application description.
        /// </summary>
        public MediaDescription ApplicationDescription
        {
            get
            {
                return GetFirstMediaDescription(ApplicationDescriptions);
            }
        }

        /// <summary>
        /// Gets the application descriptions.
        /// </summary>
        public MediaDescription[] ApplicationDescriptions
        {
            get
            {
                return FindMediaDescriptions(VALMEBEX.IceLink.Sdp.MediaType.Application);
            }
        }

        /// <summary>
        /// Gets the first text description.
        /// </summary>
        public MediaDescription TextDescription
        {
            get
            {
                return GetFirstMediaDescription(TextDescriptions);
            }
        }

        /// <summary>
        /// Gets the text descriptions.
        /// </summary>
        public MediaDescription[] TextDescriptions
        {
            get
            {
                return FindMediaDescriptions(VALMEBEX.IceLink.Sdp.MediaType.Text);
            }
        }

        /// <summary>
        /// Gets the first message description.
        /// </summary>
        public MediaDescription MessageDescription
        {
            get
            {
                return GetFirstMediaDescription(MessageDescriptions);
            }
        }

        /// <summary>
        /// Gets the message descriptions.
        /// </summary>
        public MediaDescription[] MessageDescriptions
        {
            get
            {
                return FindMediaDescriptions(VALMEBEX.IceLink.Sdp.MediaType.Message);
            }
        }

        /// <summary>
        /// The result has one slot per group attribute. Groups whose semantics are not bundling
        /// leave a null slot, so callers must check for nulls.
        /// </summary>
        internal BundleGroup[] FindBundleGroups()
        {
            GroupSemanticsType groupSemanticsType = GroupSemanticsType.Bundling;

            GroupAttribute[] groupAttributes =
                MediaDescription.GetGroupAttributesFromCollection(_SessionAttributes);
            // A null from the collection helper is passed on as null, not as an empty array.
            if (groupAttributes == null)
            {
                return null;
            }

            BundleGroup[] bundleGroups = new BundleGroup[groupAttributes.Length];
            for (int b = 0; b < bundleGroups.Length; b++)
            {
                GroupAttribute groupAttribute = groupAttributes[b];

                if (groupSemanticsType == groupAttribute.Semantics)
                {
                    BundleGroup bundleGroup = new BundleGroup(groupSemanticsType);
                    foreach (string mid in groupAttribute.Ids)
                    {
                        // Ids that match no media section are dropped quietly, so a group can end
                        // up with fewer members than it lists.
                        MediaDescription sdpMedia = FindMediaDescription(mid);
                        if (sdpMedia != null)
                        {
                            bundleGroup.AddMediaDescription(sdpMedia);
                        }
                    }
                    bundleGroups[b] = bundleGroup;
                }
            }
            return bundleGroups;
        }

        /// <summary>
        /// Gets the bundle groups.
        /// </summary>
        public BundleGroup[] BundleGroups
        {
            get
            {
                return FindBundleGroups();
            }
        }

        private MediaDescription GetFirstMediaDescription(MediaDescription[] mediaDescriptions)
        {
            if (mediaDescriptions == null || mediaDescriptions.Length == 0)
            {
                return null;
            }
            return mediaDescriptions[0];
        }

        private MediaDescription[] FindMediaDescriptions(string mediaType)
        {
            List<MediaDescription> foundDescriptions = new List<MediaDescription>();
            // The result keeps the order of the media sections, so the first match is the earliest
            // section of that type.
            foreach (MediaDescription mediaDescription in MediaDescriptions)
            {
                Media media = mediaDescription.Media;
                if (media != null && media.MediaType == mediaType)
                {
                    foundDescriptions.Add(mediaDescription);
                }
            }
            return foundDescriptions.ToArray();
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="Message" />.
        /// </summary>
        /// <param name="origin">The origin.</param>
        public Message(Origin origin)
            : this(origin, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="Message" />.
        /// </summary>
        /// <param name="origin">The origin.</param>
        /// <param name="sessionName">The name of the session.</param>
        public Message(Origin origin, string sessionName)
            : this(origin, sessionName, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="Message" />.
        /// </summary>
        /// <param name="origin">The origin.</param>
        /// <param name="sessionName">The name of the session.</param>
        /// <param name="timeDescriptions">The time descriptions.</param>
        public Message(Origin origin, string sessionName, TimeDescription[] timeDescriptions)
        {
            // The origin is required because ToString always writes the "o=" line from it.
            if (origin == null)
            {
                throw new Exception("origin cannot be null.");
            }
            if (timeDescriptions == null)
            {
                // With no time descriptions given, one default timing line is supplied so that
                // "t=" is still written.
                timeDescriptions = new TimeDescription[] { new TimeDescription(new Timing()) };
            }
            // A blank or whitespace-only name becomes "-", so the "s=" line always has a value.
            if (sessionName == null || string.IsNullOrEmpty(sessionName.Trim()))
            {
                sessionName = "-";
            }

            ProtocolVersion = "0";
            Origin = origin;
            SessionName = sessionName.Trim();
            _TimeDescriptions.AddRange(timeDescriptions);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Add bandwidth information.
        /// </summary>
        /// <param name="bandwidth">The bandwidth information to add.</param>
        public void AddBandwidth(Bandwidth bandwidth)
        {
            _Bandwidths.Add(bandwidth);
        }

        /// <summary>
        /// Remove bandwidth information.
        /// </summary>
        /// <param name="bandwidth">The bandwidth information to remove.</param>
        public bool RemoveBandwidth(Bandwidth bandwidth)
        {
            return _Bandwidths.Remove(bandwidth);
        }

        private List<TimeDescription> _TimeDescriptions = new List<TimeDescription>();

        /// <summary>
        /// Add a time description.
        /// </summary>
        /// <param name="timeDescription">The time description to add.</param>
        public void AddTimeDescription(TimeDescription timeDescription)
        {
            _TimeDescriptions.Add(timeDescription);
        }

        /// <summary>
        /// Remove a time description.
        /// </summary>
        /// <param name="timeDescription">The time description to remove.</param>
        public bool RemoveTimeDescription(TimeDescription timeDescription)
        {
            return _TimeDescriptions.Remove(timeDescription);
        }

        /// <summary>
        /// Remove all time descriptions.
        /// </summary>
        public void RemoveTimeDescriptions()
        {
            // The list is replaced rather than cleared, so arrays returned earlier are not
            // affected.
            _TimeDescriptions = new List<TimeDescription>();
        }

        /// <summary>
        /// Add a session attribute.
        /// </summary>
        /// <param name="attribute">The attribute to add.</param>
        public void AddSessionAttribute(Attribute attribute)
        {
            // Only session-level registered types are accepted. Media-only and unregistered types
            // throw an error instead of being dropped.
            if (Attribute.IsSessionLevel(attribute.GetType()))
            {
                _SessionAttributes.AddAttribute(attribute);
            }
            else if (Attribute.IsMediaLevel(attribute.GetType()))
            {
                throw new Exception("Attribute is media-only.");
            }
            else
            {
                throw new Exception("Attribute is not registered.");
            }
        }

        /// <summary>
        /// Remove a session attribute.
        /// </summary>
        /// <param name="attributeType">The attribute type to remove.</param>
        public bool RemoveSessionAttribute(AttributeType attributeType)
        {
            return _SessionAttributes.Remove(attributeType);
        }

        /// <summary>
        /// Gets the session-level direction setting.
        /// </summary>
        /// <returns>The session-level direction setting.</returns>
        public StreamDirection GetSessionLevelDirection()
        {
            // Reading session-level values reuses the MediaDescription helpers against the session
            // attribute collection.
            return MediaDescription.GetStreamDirectionFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Gets the session-level RTCP multiplexing support setting.
        /// </summary>
        /// <returns>The session-level RTCP multiplexing support setting.</returns>
        public bool GetSessionLevelRtcpMultiplexingSupport()
        {
            return MediaDescription.GetRtcpMultiplexingSupportFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Gets the bundling support setting.
        /// </summary>
        /// <returns>The bundling support setting.</returns>
        private bool GetBundlingSupport()
        {
            return MediaDescription.GetBundlingSupportFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Gets the session-level crypto attributes.
        /// </summary>
        /// <returns>The session-level crypto attributes.</returns>
        public CryptoAttribute[] GetSessionLevelCryptoAttributes()
        {
            return MediaDescription.GetCryptoAttributesFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Gets the session-level fingerprint attribute.
        /// </summary>
        /// <returns>The session-level fingerprint attribute.</returns>
        public Ice.FingerprintAttribute GetSessionLevelFingerprintAttribute()
        {
            return MediaDescription.GetFingerprintAttributeFromCollection(_SessionAttributes);
        }
        
        /// <summary>
        /// Gets the session-level ICE option attributes.
        /// </summary>
        /// <returns>The session-level ICE option attributes.</returns>
        public Attribute[] GetSessionLevelIceOptionAttributes()
        {
            return MediaDescription.GetIceOptionAttributesFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Gets the session-level RTP extmap attributes.
        /// </summary>
        /// <returns>The session-level RTP extmap attributes.</returns>
        public Attribute[] GetSessionLevelRtpExtMapAttributes()
        {
            return MediaDescription.GetRtpExtMapAttributesFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Gets the session-level ICE password attribute.
        /// </summary>
        /// <returns>The session-level ICE password attribute.</returns>
        public Ice.PasswordAttribute GetSessionLevelIcePasswordAttribute()
        {
            return MediaDescription.GetIcePasswordAttributeFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Gets the session-level ICE user fragment attribute.
        /// </summary>
        /// <returns>The session-level ICE user fragment attribute.</returns>
        public Ice.UfragAttribute GetSessionLevelIceUfragAttribute()
        {
            return MediaDescription.GetIceUfragAttributeFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Gets the session-level setup attribute.
        /// </summary>
        /// <returns>The session-level setup attribute.</returns>
        public SetupAttribute GetSessionLevelSetupAttribute()
        {
            return MediaDescription.GetSetupAttributeFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Adds a media description.
        /// </summary>
        /// <param name="mediaDescription">The media description information to add.</param>
        public void AddMediaDescription(MediaDescription mediaDescription)
        {
            _MediaDescriptions.Add(mediaDescription);
        }

        /// <summary>
        /// Inserts a media description at the given index.
        /// </summary>
        /// <param name="index">The index at which to insert.</param>
        /// <param name="mediaDescription">The media description information to insert.</param>
        public void InsertMediaDescription(int index, MediaDescription mediaDescription)
        {
            _MediaDescriptions.Insert(index, mediaDescription);
        }

        /// <summary>
        /// Removes a media description.
        /// </summary>
        /// <param name="mediaDescription">The media description information to remove.</param>
        public bool RemoveMediaDescription(MediaDescription mediaDescription)
        {
            return _MediaDescriptions.Remove(mediaDescription);
        }

        /// <summary>
        /// Updates the setup value.
        /// </summary>
        /// <param name="setupValue">The new setup value.</param>
        public void UpdateSetupValue(string setupValue)
        {
            // Remove old setup attribute.
            RemoveSessionAttribute(AttributeType.SetupAttribute);

            // Add the new setup attribute.
            SetupAttribute setupAttr = new SetupAttribute(setupValue);
            // Removing the old attribute first leaves only one setup attribute at session level.
            AddSessionAttribute(setupAttr);
        }

        /// <summary>
        /// Converts this instance to a string.
        /// </summary>
        /// <returns>The string for this instance.</returns>
        public override string ToString()
        {
            StringBuilder StringBuilder = new StringBuilder();
            // Fields are written in a fixed order with CRLF endings: v, o, s, i, u, e, p, c, b,
            // t/r, z, k, a, then the media sections.
            StringBuilder.Append("v=" + ProtocolVersion + "\r\n");
            StringBuilder.Append("o=" + Origin.ToString() + "\r\n");
            StringBuilder.Append("s=" + SessionName + "\r\n");
            if (SessionInformation != null)
            {
                StringBuilder.Append("i=" + SessionInformation + "\r\n");
            }
            if (Uri != null)
            {
                StringBuilder.Append("u=" + Uri.ToString() + "\r\n");
            }
            if (EmailAddress != null)
            {
                StringBuilder.Append("e=" + EmailAddress + "\r\n");
            }
            if (PhoneNumber != null)
            {
                StringBuilder.Append("p=" + PhoneNumber + "\r\n");
            }
            if (ConnectionData != null)
            {
                // ConnectionData and Bandwidth produce their own "c=" and "b=" prefixes, unlike
                // the fields above.
                StringBuilder.Append(ConnectionData.ToString() + "\r\n");
            }
            foreach (Bandwidth bandwidth in Bandwidths)
            {
                StringBuilder.Append(bandwidth.ToString() + "\r\n");
            }
            foreach (TimeDescription timeDescription in TimeDescriptions)
            {
                // No line ending is added here, because a TimeDescription ends each of its own
                // lines with CRLF.
                StringBuilder.Append(timeDescription.ToString());
            }
            if (TimeZoneAdjustments != null)
            {
                StringBuilder.Append(TimeZoneAdjustments.ToString() + "\r\n");
            }
            if (EncryptionKey != null)
            {
                StringBuilder.Append(EncryptionKey.ToString() + "\r\n");
            }
            foreach (Attribute attribute in SessionAttributes)
            {
                StringBuilder.Append(attribute.ToString() + "\r\n");
            }
            foreach (MediaDescription mediaDescription in MediaDescriptions)
            {
                // Media sections also supply their own line endings.
                StringBuilder.Append(mediaDescription.ToString());
            }
            return StringBuilder.ToString();
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Parses a session description information object from a string.
        /// </summary>
        /// <param name="s">The string.</param>
        /// <returns>The session description information object.</returns>
        public static Message Parse(string s)
        {
            // Split into lines.
            string[] lines = Utility.SplitAndClean(s);

            // Verify minimum criteria.
            if (lines[0][0] != 'v' ||
                lines[1][0] != 'o' ||
                lines[2][0] != 's')
            {
                return null;
            }

            // Parse origin.
            Origin origin = Origin.Parse(lines[1].Substring(2));

            // Parse session name.
            string sessionName = lines[2].Substring(2);

            // Create message.
            Message message = new Message(origin, sessionName);
            // The constructor adds a default time description. It is cleared here so that only the
            // parsed "t=" lines remain.
            message.RemoveTimeDescriptions();

            // Parse remaining lines.
            for (int c = 3; c < lines.Length; c++)
            {
                string line = lines[c];

                // Session information.
                if (line[0] == 'i')
                {
                    message.SessionInformation = line.Substring(2);
                }
                // Uri.
                else if (line[0] == 'u')
                {
                    // An invalid URI is ignored, and the message is still parsed without it.
                    try
                    {
                        message.Uri = new Uri(line.Substring(2));
                    }
                    catch (Exception)
                    {
                    }
                }
                // Email address.
                else if (line[0] == 'e')
                {
                    message.EmailAddress = line.Substring(2);
                }
                // Phone number.
                else if (line[0] == 'p')
                {
                    message.PhoneNumber = line.Substring(2);
                }
                // Connection data.
                else if (line[0] == 'c')
                {
                    message.ConnectionData = VALMEBEX.IceLink.Sdp.ConnectionData.Parse(line);
                }
                // Bandwidth.
                else if (line[0] == 'b')
                {
                    message.AddBandwidth(Bandwidth.Parse(line));
                }
                // Time description.
                else if (line[0] == 't')
                {
                    // Get time description.
                    string timeDescriptionText = line;
                    // Following "r=" lines belong to the current "t=" line. Advancing c here keeps
                    // the outer loop from reading them again.
                    for (int i = c + 1; i < lines.Length; i++)
                    {
                        string repeatLine = lines[i];
                        if (repeatLine[0] != 'r')
                        {
                            break;
                        }
                        timeDescriptionText += "\n" + repeatLine;
                        c++;
                    }

                    // Parse time description.
                    message.AddTimeDescription(TimeDescription.Parse(timeDescriptionText));
                }
                // Time zone adjustment.
                else if (line[0] == 'z')
                {
                    message.TimeZoneAdjustments = VALMEBEX.IceLink.Sdp.TimeZones.Parse(line);
                }
                // Encryption key.
                else if (line[0] == 'k')
                {
                    message.EncryptionKey = VALMEBEX.IceLink.Sdp.EncryptionKey.Parse(line);
                }
                // Attribute.
                else if (line[0] == 'a')
                {
                    // A media-only or unregistered attribute at session level makes
                    // AddSessionAttribute throw, which aborts the whole parse.
                    message.AddSessionAttribute(Attribute.Parse(line));
                }
                // Media description.
                else if (line[0] == 'm')
                {
                    // Get media description.
                    string mediaDescriptionText = line;
                    // Every line up to the next "m=" belongs to this media section. Advancing c
                    // keeps these lines out of the session-level branches.
                    for (int i = c + 1; i < lines.Length; i++)
                    {
                        string mediaLine = lines[i];
                        if (mediaLine[0] == 'm')
                        {
                            break;
                        }
                        mediaDescriptionText += "\n" + mediaLine;
                        c++;
                    }

                    // Parse media description.
                    message.AddMediaDescription(VALMEBEX.IceLink.Sdp.MediaDescription.Parse(mediaDescriptionText));
                }
            }
            return message;
        }

        /// <summary>
        /// Gets whether the underlying media supports RTCP multiplexing. Returns true if <see cref="Attribute.RtcpMuxAttribute" /> is set on all media descriptions.
        /// </summary>
        public bool SupportsRtcpMultiplexing
        {
            get
            {
                // Support at session level, or bundling, is enough. Otherwise every audio and
                // video section must support multiplexing.
                if (GetSessionLevelRtcpMultiplexingSupport())
                {
                    return true;
                }

                if (GetBundlingSupport())
                {
                    return true;
                }

                // The result starts as true, so a message with no audio or video sections reports
                // support.
                bool result = true;
                foreach (var mediaDescription in _MediaDescriptions)
                {
                    if (mediaDescription.IsAudio || mediaDescription.IsVideo)
                    {
                        result = result && mediaDescription.RtcpMultiplexingSupported;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Gets or sets whether the underlying sessions support trickle ICE. Returns true if <see cref="OptionTag.TrickleIceOptionTag" /> is set on all ICE option attributes.
        /// </summary>
        public bool SupportsTrickleIce
        {
            get
            {
                Attribute sessionAttribute = null;
                // The trickle option at session level wins. Otherwise every media section needs
                // it, and a message with no media sections reports true.
                if (_SessionAttributes.TryGetAttribute(AttributeType.IceOptionsAttribute, out sessionAttribute))
                {
                    OptionsAttribute sessionOptionsAttribute = (OptionsAttribute)sessionAttribute;
                    if (sessionOptionsAttribute.TrickleOptionSet)
                    {
                        return true;
                    }
                }

                bool result = true;
                foreach (MediaDescription mediaDescription in MediaDescriptions)
                {
                    bool localResult = false;
                    Attribute[] mediaAttributes = mediaDescription.GetIceOptionAttributes();
                    foreach (OptionsAttribute mediaOptionsAttribute in mediaAttributes)
                    {
                        localResult = localResult || mediaOptionsAttribute.TrickleOptionSet;
                    }
                    result = result && localResult;
                }

                return result;
            }
            set
            {
                Attribute sessionAttribute = null;

                // The setter always clears trickle at media level and removes options attributes
                // left with no tags. The value then applies only at session level.
                foreach (MediaDescription mediaDescription in MediaDescriptions)
                {
                    Attribute[] mediaAttributes = mediaDescription.GetIceOptionAttributes();

                    List<Attribute> toRemoveMedia = new List<Attribute>();

                    foreach (OptionsAttribute mediaOptionsAttribute in mediaAttributes)
                    {
                        mediaOptionsAttribute.TrickleOptionSet = false;

                        if (mediaOptionsAttribute.Tags.Count == 0)
                        {
                            toRemoveMedia.Add(mediaOptionsAttribute);
                        }
                    }

                    // Removal happens after the loop so the array being enumerated is not changed
                    // while in use.
                    foreach (Attribute optionsAttr in toRemoveMedia)
                    {
                        mediaDescription.RemoveMediaAttribute(optionsAttr);
                    }
                }

                if (_SessionAttributes.TryGetAttribute(AttributeType.IceOptionsAttribute, out sessionAttribute))
                {
                    OptionsAttribute sessionOptionsAttribute = (OptionsAttribute)sessionAttribute;
                    sessionOptionsAttribute.TrickleOptionSet = value;

                    List<OptionTag> tags = sessionOptionsAttribute.Tags;
                    // Setting false can leave the session options attribute empty, and an empty
                    // one is removed.
                    if (tags == null || tags.Count == 0)
                    {
                        _SessionAttributes.Remove(sessionOptionsAttribute);
                    }
                }
                else if (value)
                {
                    List<OptionTag> tags = new List<OptionTag>() { new TrickleIceOptionTag() };
                    List<OptionTag> optionTags = tags;

                    OptionsAttribute optionsAttr = new OptionsAttribute(optionTags);
                    AddSessionAttribute(optionsAttr);
                }
            }
        }

        #endregion   
    }
}
