using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.IceLink.Sdp.Rtp
{
    /// <summary>
    /// Represents an RTP rid attribute.
    /// </summary>
    public class RidAttribute : Attribute
    {
        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public string Id { get; private set; }

        /// <summary>
        /// Gets the direction.
        /// </summary>
        /// <value>The direction.</value>
        public string Direction
        {
            get { return _Direction; }
            private set
            {
                // Only the two RidDirection values pass. The comparison is exact and
                // case-sensitive.
                if (!DirectionIsValid(value))
                {
                    throw new Exception(string.Format("RID 'direction' cannot be '{0}'.", value));
                }
                _Direction = value;
            }
        }
        private string _Direction;

        /// <summary>
        /// Gets the direction is valid.
        /// </summary>
        /// <param name="direction">The direction.</param>
        /// <returns>Result.</returns>
        private bool DirectionIsValid(string direction)
        {
            foreach (var directions in new string[] { RidDirection.Send, RidDirection.Receive })
            {
                if (direction == directions) return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the payload types.
        /// </summary>
        /// <value>The payload types.</value>
        public int[] PayloadTypes { get; set; }

        /// <summary>
        /// Restrictions.
        /// </summary>
        /// <value>The restrictions.</value>
        public RidRestriction[] Restrictions { get; set; }

        /// <summary>
        /// Called to initialize.
        /// </summary>
        private RidAttribute()
        {
            AttributeType = VALMEBEX.IceLink.Sdp.AttributeType.RtpRidAttribute;
            // The Special category is set here and also applies to instances built by the parser
            // through this constructor.
            MultiplexingCategory = AttributeCategory.Special;
        }

        /// <summary>
        /// Called to initialize with the specified identifier and direction.
        /// </summary>
        /// <param name="id">ID.</param>
        /// <param name="direction">Direction.</param>
        public RidAttribute(string id, string direction) : this(id, direction, null, null)
        {
        }

        /// <summary>
        /// Called to initialize with the specified identifier, direction and payload types.
        /// </summary>
        /// <param name="id">ID.</param>
        /// <param name="direction">Direction.</param>
        /// <param name="payloadTypes">Payload types.</param>
        public RidAttribute(string id, string direction, int[] payloadTypes) : this(id, direction, payloadTypes, null)
        {
        }

        /// <summary>
        /// To instantiate with id, direction and restrictions.
        /// </summary>
        /// <param name="id">ID.</param>
        /// <param name="direction">Direction.</param>
        /// <param name="restrictions">Restrictions.</param>
        public RidAttribute(string id, string direction, RidRestriction[] restrictions) : this(id, direction, null, restrictions)
        {
        }

        /// <summary>
        /// Called to initialize with the specified identifier, direction, payload types and restrictions.
        /// </summary>
        /// <param name="id">ID.</param>
        /// <param name="direction">Direction.</param>
        /// <param name="payloadTypes">Payload types.</param>
        /// <param name="restrictions">Restrictions.</param>
        public RidAttribute(string id, string direction, int[] payloadTypes, RidRestriction[] restrictions) : this()
        {
            // IsNullOrEmpty runs before ValidateId, which would return true for an empty string
            // because its loop never runs.
            if (string.IsNullOrEmpty(id))
            {
                throw new Exception("RID 'id' cannot be null.");
            }
            if (string.IsNullOrEmpty(direction))
            {
                throw new Exception("RID 'direction' cannot be null.");
            }
            if (!ValidateId(id))
            {
                throw new Exception("RID 'id' may only conain alphanumeric characters.");
            }
            Id = id;
            Direction = direction;
            PayloadTypes = payloadTypes;
            Restrictions = restrictions;
        }

        /// <summary>
        /// Validate ID.
        /// </summary>
        public static bool ValidateId(string id)
        {
            for (var i = 0; i < id.Length; i++)
            {
                var strChar = id[i];
                // The accepted characters are '-', digits, ASCII letters and '_'. Anything else,
                // including non-ASCII letters, rejects the id.
                if ((strChar >= '-' && strChar <= '-') || //45
                    (strChar >= '0' && strChar <= '9') || //48-57
                    (strChar >= 'A' && strChar <= 'Z') || //65-90
                    (strChar >= '_' && strChar <= '_') || //95
                    (strChar >= 'a' && strChar <= 'z') //97-122
                )
                {
                    //go
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Get specific restriction value.
        /// </summary>
        /// <returns>Result.</returns>
        /// <param name="restrictionKey">Restriction key.</param>
        public string GetRestrictionValue(string restrictionKey)
        {
            if (Restrictions != null)
            {
                foreach (var restriction in Restrictions)
                {
                    // The first matching key wins when keys are duplicated. A missing key and a
                    // key-only restriction both return null, so the two cannot be told apart here.
                    if (restriction.Key == restrictionKey)
                    {
                        return restriction.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Parses the value of an SDP attribute and constructs an attribute.
        /// </summary>
        /// <param name="value">The value to parse.</param>
        /// <returns>An attribute.</returns>
        public static RidAttribute FromAttributeValue(string value)
        {
            // The id runs up to the first space. Parsing bypasses the id-character and null checks
            // in the public constructor, but Direction still goes through its validating setter.
            var spaceIndex = value.IndexOf(" ");
            var id = value.Substring(0, spaceIndex);
            value = value.Substring(spaceIndex + 1);
            string direction = null;
            int[] payloadTypes = null;
            RidRestriction[] restrictions = null;
            spaceIndex = value.IndexOf(" ");
            // With no second space the rest of the value is the direction, and there are no
            // payload types or restrictions.
            if (spaceIndex == -1)
            { //none
                direction = value;
            }
            else
            {
                direction = value.Substring(0, spaceIndex);
                value = value.Substring(spaceIndex + 1);
                var parts = value.Split(';');
                var i = 0;
                if (parts.Length > i)
                {
                    // Only the first ';'-separated part may be "pt=". Every remaining part,
                    // including a later "pt=", becomes a restriction. For example
                    // "pt=96,97;max-width=1280" gives payload types {96, 97} and one restriction.
                    if (parts[i].StartsWith("pt="))
                    {
                        var ptPart = parts[i++].Substring(3);
                        var pts = ptPart.Split(',');
                        payloadTypes = new int[pts.Length];
                        for (var j = 0; j < payloadTypes.Length; j++)
                        {
                            payloadTypes[j] = ParseAssistant.ParseIntegerValue(pts[j]);
                        }
                    }
                }
                if (parts.Length > i)
                {
                    // The array is sized to the parts left after the optional pt part, so i and j
                    // advance together and stay in range.
                    restrictions = new RidRestriction[parts.Length - i];
                    for (var j = 0; j < restrictions.Length; j++)
                    {
                        var restrictionString = parts[i++];
                        var equalsIndex = restrictionString.IndexOf("=");
                        // A part with no '=' becomes a key-only restriction, and only the first
                        // '=' splits key from value.
                        if (equalsIndex == -1)
                        {
                            restrictions[j] = new RidRestriction(restrictionString);
                        }
                        else
                        {
                            var key = restrictionString.Substring(0, equalsIndex);
                            var val = restrictionString.Substring(equalsIndex + 1);
                            restrictions[j] = new RidRestriction(key, val);
                        }
                    }
                }
            }
            return new RidAttribute()
            {
                Id = id,
                Direction = direction,
                PayloadTypes = payloadTypes,
                Restrictions = restrictions
            };
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            var outString = new StringBuilder();
            outString.Append(Id);
            outString.Append(" ");
            outString.Append(Direction);
            var payloadTypesCount = PayloadTypes == null ? 0 : PayloadTypes.Length;
            var restrictionsCount = Restrictions == null ? 0 : Restrictions.Length;
            // One slot holds the joined pt list, plus one slot per restriction. With no payload
            // types and no restrictions the array is empty and nothing follows the direction.
            var parts = new string[(payloadTypesCount > 0 ? 1 : 0) + restrictionsCount];
            var i = 0;
            if (payloadTypesCount > 0)
            {
                var pts = new string[payloadTypesCount];
                for (var j = 0; j < payloadTypesCount; j++)
                {
                    pts[j] = PayloadTypes[j].ToString();
                }
                var ptPart = string.Join(",", pts);
                parts[i++] = string.Format("pt={0}", ptPart);
            }
            if (restrictionsCount > 0)
            {
                foreach (var restriction in Restrictions)
                {
                    // A restriction with a null value is written as a bare key, which mirrors how
                    // the parser reads a part without '='.
                    if (restriction.Value == null)
                    {
                        parts[i++] = restriction.Key;
                    }
                    else
                    {
                        parts[i++] = string.Format("{0}={1}", restriction.Key, restriction.Value);
                    }
                }
            }
            if (parts.Length > 0)
            {
                outString.Append(" ");
                outString.Append(string.Join(";", parts));
            }
            return outString.ToString();
        }
    }

    /// <summary>
    /// Represents an RTP SSRC group attribute.
    /// </summary>
    public class SsrcGroupAttribute : Attribute
    {
        /// <summary>
        /// The semantics.
        /// </summary>
        /// <value>The semantics.</value>
        public string Semantics { get; private set; }

        /// <summary>
        /// Gets the synchronization sources.
        /// </summary>
        /// <value>The synchronization sources.</value>
        public long[] SynchronizationSources { get; private set; }

        /// <summary>
        /// Called to initialize.
        /// </summary>
        private SsrcGroupAttribute()
        {
            AttributeType = VALMEBEX.IceLink.Sdp.AttributeType.RtpSsrcGroupAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Called to initialize with the specified semantics and synchronization sources.
        /// </summary>
        /// <param name="semantics">Semantics.</param>
        /// <param name="synchronizationSources">Synchronization sources.</param>
        public SsrcGroupAttribute(string semantics, long[] synchronizationSources) : this()
        {
            if (string.IsNullOrEmpty(semantics))
            {
                throw new Exception("semantics cannot be null.");
            }

            if (synchronizationSources == null)
            {
                throw new Exception("synchronizationSources cannot be null.");
            }

            Semantics = semantics;
            SynchronizationSources = synchronizationSources;
        }

        /// <summary>
        /// Parses the value of an SDP attribute and constructs an attribute.
        /// </summary>
        /// <param name="value">The value to parse.</param>
        /// <returns>An attribute.</returns>
        public static SsrcGroupAttribute FromAttributeValue(string value)
        {
            // The first token is the semantics, and each remaining space-separated token is parsed
            // as a long. Doubled spaces give empty tokens passed to ParseLongValue.
            var spaceIndex = value.IndexOf(" ");
            var semantics = value.Substring(0, spaceIndex);
            value = value.Substring(spaceIndex + 1);

            var scParts = value.Split(' ');
            var synchronizationSources = new long[scParts.Length];
            for (var i = 0; i < synchronizationSources.Length; i++)
            {
                synchronizationSources[i] = ParseAssistant.ParseLongValue(scParts[i]);
            }

            return new SsrcGroupAttribute()
            {
                Semantics = semantics,
                SynchronizationSources = synchronizationSources
            };
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            var outString = new StringBuilder();
            outString.Append(Semantics);
            // Every source is preceded by a space, so an empty source array serialises to just the
            // semantics.
            foreach (var scPart in SynchronizationSources)
            {
                outString.Append(" ");
                outString.Append(scPart.ToString());
            }
            return outString.ToString();
        }
    }

    /// <summary>
    /// Represents an RTP SSRC attribute.
    /// </summary>
    public class SsrcAttribute : Attribute
    {
        /// <summary>
        /// The synchronization source.
        /// </summary>
        /// <value>The synchronization source.</value>
        public long SynchronizationSource { get; private set; }

        /// <summary>
        /// Gets the attribute name.
        /// </summary>
        /// <value>The attribute name.</value>
        public string Name { get; private set; }

        /// <summary>
        /// Gets or sets the attribute value.
        /// </summary>
        /// <value>The attribute value.</value>
        public string Value { get; set; }

        /// <summary>
        /// Called to initialize.
        /// </summary>
        private SsrcAttribute()
        {
            AttributeType = VALMEBEX.IceLink.Sdp.AttributeType.RtpSsrcAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Called to initialize with the specified synchronization source and attribute name.
        /// </summary>
        /// <param name="synchronizationSource">Synchronization source.</param>
        /// <param name="attributeName">Attribute name.</param>
        public SsrcAttribute(long synchronizationSource, string attributeName) : this(synchronizationSource, attributeName, null)
        {
        }

        /// <summary>
        /// Constructs the specified synchronization source, attribute name and attribute value.
        /// </summary>
        /// <param name="synchronizationSource">Synchronization source.</param>
        /// <param name="attributeName">Attribute name.</param>
        /// <param name="attributeValue">Attribute value.</param>
        public SsrcAttribute(long synchronizationSource, string attributeName, string attributeValue) : this()
        {
            if (string.IsNullOrEmpty(attributeName))
            {
                throw new Exception("attributeName cannot be null.");
            }

            SynchronizationSource = synchronizationSource;
            Name = attributeName;
            Value = attributeValue;
        }

        /// <summary>
        /// Parses the value of an SDP attribute and constructs an attribute.
        /// </summary>
        /// <param name="value">The value to parse.</param>
        /// <returns>An attribute.</returns>
        public static SsrcAttribute FromAttributeValue(string value)
        {
            // The source is the token before the first space. The rest splits at its first colon
            // into name and value, and the value may itself contain colons.
            var spaceIndex = value.IndexOf(" ");
            var sc = ParseAssistant.ParseLongValue(value.Substring(0, spaceIndex));
            value = value.Substring(spaceIndex + 1);

            var colonIndex = value.IndexOf(":");
            string name = null, val = null;
            if (colonIndex == -1)
            {
                name = value;
            }
            else
            {
                name = value.Substring(0, colonIndex);
                value = value.Substring(colonIndex + 1);
                val = value;
            }

            return new SsrcAttribute()
            {
                SynchronizationSource = sc,
                Name = name,
                Value = val
            };
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            var outString = new StringBuilder();
            outString.Append(SynchronizationSource.ToString());
            outString.Append(" ");
            outString.Append(Name);
            // An empty value is written without the colon, so "x:" parsed back yields Value "" but
            // serialises as "x".
            if (!string.IsNullOrEmpty(Value))
            {
                outString.Append(":");
                outString.Append(Value);
            }
            return outString.ToString();
        }
    }

    /// <summary>
    /// Represents an RTP SSRC attribute name.
    /// </summary>
    public class SsrcAttributeName
    {
        /// <summary>
        /// Gets the name of the c.
        /// </summary>
        /// <value>The name of the c.</value>
        public static string CName
        {
            get
            {
                return "cname";
            }
        }

        /// <summary>
        /// Gets the name of the previous SSRC.
        /// </summary>
        /// <value>The name of the previous SSRC.</value>
        public static string PreviousSsrc
        {
            get
            {
                return "previous-ssrc";
            }
        }

        /// <summary>
        /// Gets the name of the format parameters.
        /// </summary>
        /// <value>The name of the format parameters.</value>
        public static string FormatParameters
        {
            get
            {
                return "fmtp";
            }
        }

        /// <summary>
        /// Gets the name of the id of the media stream.
        /// </summary>
        /// <value>The name of the id of the media stream.</value>
        public static string MediaStreamId
        {
            get
            {
                return "msid";
            }
        }

        /// <summary>
        /// Gets the name of the media stream label.
        /// </summary>
        /// <value>The name of the media stream label.</value>
        public static string MediaStreamLabel
        {
            get
            {
                return "mslabel";
            }
        }

        /// <summary>
        /// Gets the name of the label.
        /// </summary>
        /// <value>The name of the label.</value>
        public static string Label
        {
            get
            {
                return "label";
            }
        }
    }
}

namespace VALMEBEX.IceLink.Sdp.Rtcp
{
    /// <summary>
    /// Represents an RTCP attribute.
    /// </summary>
    public class Attribute : VALMEBEX.IceLink.Sdp.Attribute
    {
        /// <summary>
        /// Gets the port.
        /// </summary>
        /// <value>The port.</value>
        public int Port { get; set; }

        /// <summary>
        /// Gets the type of the network.
        /// </summary>
        /// <value>The type of the network.</value>
        public string NetworkType { get; set; }

        /// <summary>
        /// Gets the address type.
        /// </summary>
        /// <value>The type of the address.</value>
        public string AddressType { get; set; }

        /// <summary>
        /// Gets the connection address.
        /// </summary>
        /// <value>The connection address.</value>
        public string ConnectionAddress { get; set; }

        /// <summary>
        /// Called when initializing.
        /// </summary>
        private Attribute()
        {
            AttributeType = VALMEBEX.IceLink.Sdp.AttributeType.RtcpAttribute;
            MultiplexingCategory = AttributeCategory.Transport;
        }

        /// <summary>
        /// Initializes the attribute.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="connectionAddress">The connection address.</param>
        public Attribute(int port, string connectionAddress) : this()
        {
            if (connectionAddress == null)
            {
                throw new Exception("connectionAddress cannot be null.");
            }
            Update(port, connectionAddress);
        }

        /// <summary>
        /// Updates the attribute with the specified port and connection address.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="connectionAddress">The connection address.</param>
        public void Update(int port, string connectionAddress)
        {
            Port = port;
            NetworkType = VALMEBEX.IceLink.Sdp.NetworkType.Internet;
            // The address type is derived from the address each time it is updated, so the two
            // fields cannot drift apart through this method.
            AddressType = VALMEBEX.IceLink.Sdp.AddressType.GetAddressTypeForAddress(connectionAddress);
            ConnectionAddress = connectionAddress;
        }

        /// <summary>
        /// Parses the value of an SDP attribute and constructs an attribute.
        /// </summary>
        /// <param name="value">The value to parse.</param>
        /// <returns>An attribute.</returns>
        public static Attribute FromAttributeValue(string value)
        {
            var port = 0;
            string networkType = null;
            string addressType = null;
            string connectionAddress = null;

            var spaceIndex = value.IndexOf(" ");
            // A bare port is accepted. The other fields stay null, and serialisation then writes
            // only the port.
            if (spaceIndex == -1)
            {
                // Some devices don't give the network type, address type or connection address, 
                // which is allowed when they can be properly inferred.

                port = ParseAssistant.ParseIntegerValue(value);
            }
            else
            {
                port = ParseAssistant.ParseIntegerValue(value.Substring(0, spaceIndex));
                value = value.Substring(spaceIndex + 1);

                // With a port present, network type and address type each require another space.
                // If one is missing, Substring(0, -1) throws.
                spaceIndex = value.IndexOf(" ");
                networkType = value.Substring(0, spaceIndex);
                value = value.Substring(spaceIndex + 1);

                spaceIndex = value.IndexOf(" ");
                addressType = value.Substring(0, spaceIndex);
                value = value.Substring(spaceIndex + 1);

                connectionAddress = value;
            }

            return new Attribute()
            {
                Port = port,
                NetworkType = networkType,
                AddressType = addressType,
                ConnectionAddress = connectionAddress
            };
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            var outString = new StringBuilder();
            outString.Append(Port.ToString());
            // Only ConnectionAddress decides whether the trailing fields are written, so a null
            // NetworkType or AddressType is emitted as an empty token.
            if (ConnectionAddress != null)
            {
                outString.Append(" ");
                outString.Append(NetworkType);
                outString.Append(" ");
                outString.Append(AddressType);
                outString.Append(" ");
                outString.Append(ConnectionAddress);
            }
            return outString.ToString();
        }
    }

    /// <summary>
    /// Represents an RTCP feedback attribute.
    /// </summary>
    public class FeedbackAttribute : VALMEBEX.IceLink.Sdp.Attribute
    {
        /// <summary>
        /// Gets the payload type.
        /// </summary>
        /// <value>The payload type.</value>
        public int PayloadType { get; set; }

        /// <summary>
        /// Gets the wildcard payload type.
        /// </summary>
        /// <value>The wildcard payload type.</value>
        public static int WildcardPayloadType {
            get {
                return -1;
            }
        }

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        public string Type { get; set; }

        /// <summary>
        /// Gets the sub type.
        /// </summary>
        /// <value>The sub type.</value>
        public string SubType { get; set; }

        /// <summary>
        /// Initializes the attribute.
        /// </summary>
        private FeedbackAttribute()
        {
            AttributeType = VALMEBEX.IceLink.Sdp.AttributeType.RtcpFeedbackAttribute;
            MultiplexingCategory = AttributeCategory.IdenticalPerPT;
        }

        /// <summary>
        /// Constructs the specified payload type and type.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        /// <param name="type">Type.</param>
        public FeedbackAttribute(int payloadType, string type) : this(payloadType, type, null)
        {
        }

        /// <summary>
        /// Constructs the specified payload type, type and sub type.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        /// <param name="type">Type.</param>
        /// <param name="subtype">Subtype.</param>
        public FeedbackAttribute(int payloadType, string type, string subtype) : this()
        {
            PayloadType = payloadType;
            Type = type;
            SubType = subtype;
        }

        /// <summary>
        /// Parses the value of an SDP attribute and constructs an attribute.
        /// </summary>
        /// <param name="value">The value to parse.</param>
        /// <returns>An attribute.</returns>
        public static FeedbackAttribute FromAttributeValue(string value)
        {
            // "*" maps to the wildcard -1, and serialisation maps -1 back to "*". Any other token
            // must parse as an integer.
            var payloadType = WildcardPayloadType;
            var index = value.IndexOf(" ");
            // A value without a space is logged and yields null rather than throwing, so callers
            // must handle a null attribute.
            if (index < 0)
            {
                Log.Error("Could not parse SDP attribute (RTCP feedback): " + value);
                return null;
            }
            var payloadTypeString = value.Substring(0, index);
            if (payloadTypeString != "*")
            {
                payloadType = ParseAssistant.ParseIntegerValue(payloadTypeString);
            }
            value = value.Substring(index + 1);

            var type = value;
            string subType = null;
            // Everything after the second space, spaces included, is kept as the subtype.
            index = value.IndexOf(" ");
            if (index >= 0)
            {
                type = value.Substring(0, index);
                value = value.Substring(index + 1);
                subType = value;
            }
            return new FeedbackAttribute()
            {
                PayloadType = payloadType,
                Type = type,
                SubType = subType
            };
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            var payloadTypeString = (PayloadType == WildcardPayloadType) ? "*" : PayloadType.ToString();
            // A null subtype omits the third field, so type-only feedback such as nack round-trips
            // unchanged.
            if (SubType == null)
            {
                return string.Format("{0} {1}", payloadTypeString, Type);
            }
            else
            {
                return string.Format("{0} {1} {2}", payloadTypeString, Type, SubType);
            }
        }

        /// <summary>
        /// Constructs the nack attribute.
        /// </summary>
        /// <returns>The nack attribute.</returns>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute NackAttribute(int payloadType)
        {
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.Nack);
        }

        /// <summary>
        /// Constructs the nack attribute.
        /// </summary>
        /// <returns>The nack attribute.</returns>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute NackPliAttribute(int payloadType)
        {
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.Nack, FeedbackAttributeSubType.Pli);
        }

        /// <summary>
        /// Constructs the nack attribute.
        /// </summary>
        /// <returns>The nack attribute.</returns>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute NackSliAttribute(int payloadType)
        {
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.Nack, FeedbackAttributeSubType.Sli);
        }

        /// <summary>
        /// Constructs the nack attribute.
        /// </summary>
        /// <returns>The nack attribute.</returns>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute NackRpsiAttribute(int payloadType)
        {
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.Nack, FeedbackAttributeSubType.Rpsi);
        }

        /// <summary>
        /// Constructs the ccm attribute.
        /// </summary>
        /// <returns>The ccm attribute.</returns>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute CcmFirAttribute(int payloadType)
        {
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.Ccm, FeedbackAttributeSubType.Fir);
        }

        /// <summary>
        /// Constructs the ccm attribute.
        /// </summary>
        /// <returns>The ccm attribute.</returns>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute CcmLrrAttribute(int payloadType)
        {
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.Ccm, FeedbackAttributeSubType.Lrr);
        }

        /// <summary>
        /// Constructs the ccm attribute.
        /// </summary>
        /// <returns>The ccm attribute.</returns>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute CcmTmmbrAttribute(int payloadType)
        {
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.Ccm, FeedbackAttributeSubType.Tmmbr);
        }

        /// <summary>
        /// Constructs the ccm attribute.
        /// </summary>
        /// <returns>The ccm attribute.</returns>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute CcmTmmbnAttribute(int payloadType)
        {
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.Ccm, FeedbackAttributeSubType.Tmmbn);
        }

        /// <summary>
        /// Bandwidth estimation.
        /// </summary>
        /// <returns>The bandwidth estimation.</returns>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute RembAttribute(int payloadType)
        {
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.Remb);
        }
    }

    /// <summary>
    /// Represents an RTCP feedback sub type.
    /// </summary>
    public class FeedbackAttributeSubType
    {
        /// <summary>
        /// Gets the type of the p.
        /// </summary>
        /// <value>The type of the p.</value>
        public static string Pli
        {
            get
            {
                return "pli";
            }
        }

        /// <summary>
        /// Gets the type of the sl.
        /// </summary>
        /// <value>The type of the sl.</value>
        public static string Sli
        {
            get
            {
                return "sli";
            }
        }

        /// <summary>
        /// Gets the type of the rpsi.
        /// </summary>
        /// <value>The type of the rpsi.</value>
        public static string Rpsi
        {
            get
            {
                return "rpsi";
            }
        }

        /// <summary>
        /// Gets the type of the fir.
        /// </summary>
        /// <value>The type of the fir.</value>
        public static string Fir
        {
            get
            {
                return "fir";
            }
        }

        /// <summary>
        /// Gets the type of the lrr.
        /// </summary>
        /// <value>The type of the lrr.</value>
        public static string Lrr
        {
            get
            {
                return "lrr";
            }
        }

        /// <summary>
        /// Gets the type of the tmmbr.
        /// </summary>
        /// <value>The type of the tmmbr.</value>
        public static string Tmmbr
        {
            get
            {
                return "tmmbr";
            }
        }

        /// <summary>
        /// Gets the type of the tmmbn.
        /// </summary>
        /// <value>The type of the tmmbn.</value>
        public static string Tmmbn
        {
            get
            {
                return "tmmbn";
            }
        }
    }

    /// <summary>
    /// Represents an RTCP feedback type.
    /// </summary>
    public class FeedbackAttributeType
    {
        /// <summary>
        /// Gets the type of the ack.
        /// </summary>
        /// <value>The type of the ack.</value>
        public static string Ack
        {
            get
            {
                return "ack";
            }
        }

        /// <summary>
        /// Gets the type of the app.
        /// </summary>
        /// <value>The type of the app.</value>
        public static string App
        {
            get
            {
                return "app";
            }
        }

        /// <summary>
        /// Gets the type of the ccm.
        /// </summary>
        /// <value>The type of the ccm.</value>
        public static string Ccm
        {
            get
            {
                return "ccm";
            }
        }

        /// <summary>
        /// Gets the type of the nack.
        /// </summary>
        /// <value>The type of the nack.</value>
        public static string Nack
        {
            get
            {
                return "nack";
            }
        }

        /// <summary>
        /// Remb.
        /// </summary>
        /// <value>The remb.</value>
        public static string Remb
        {
            get
            {
                // This value carries a prefix, unlike the other feedback types, so it is compared
                // and written exactly as shown.
                return "goog-remb";
            }
        }
    }

    /// <summary>
    /// Represents an RTCP mux attribute.
    /// </summary>
    public class MuxAttribute : VALMEBEX.IceLink.Sdp.Attribute
    {
        /// <summary>
        /// Initializes the attribute.
        /// </summary>
        public MuxAttribute()
        {
            AttributeType = VALMEBEX.IceLink.Sdp.AttributeType.RtcpMuxAttribute;
            MultiplexingCategory = AttributeCategory.Identical;
        }

        /// <summary>
        /// Parses the value of an SDP attribute and constructs an attribute.
        /// </summary>
        /// <param name="value">The value to parse.</param>
        /// <returns>An attribute.</returns>
        public static MuxAttribute FromAttributeValue(string value)
        {
            return new MuxAttribute();
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            // Flag-style attributes return null and carry no value. Their parsers ignore whatever
            // value text is given.
            return null;
        }
    }
}

namespace VALMEBEX.IceLink.Sdp.Ice
{
    /// <summary>
    /// Represents an ICE candidate attribute.
    /// </summary>
    public class CandidateAttribute : Attribute
    {
        /// <summary>
        /// Foundation starts as an empty string rather than null, matching the setter's rule that
        /// it can never be null.
        /// </summary>
        private string _Foundation = string.Empty;
        private string _ConnectionAddress;
        private string _CandidateType;

        /// <summary>
        /// Gets the foundation.
        /// </summary>
        /// <value>The foundation.</value>
        public string Foundation
        {
            get { return _Foundation; }
            set
            {
                if (value == null)
                {
                    throw new Exception("Foundation cannot be null.");
                }
                _Foundation = value;
            }
        }

        /// <summary>
        /// Gets the component id.
        /// </summary>
        /// <value>The component id.</value>
        public int ComponentId { get; set; }

        /// <summary>
        /// Gets the protocol (UDP/TCP).
        /// </summary>
        /// <value>The protocol.</value>
        public string Protocol { get; set; }

        /// <summary>
        /// Gets the priority.
        /// </summary>
        /// <value>The priority.</value>
        public long Priority { get; set; }

        /// <summary>
        /// Gets the connection address.
        /// </summary>
        /// <value>The connection address.</value>
        public string ConnectionAddress
        {
            get { return _ConnectionAddress; }
            set
            {
                if (value == null)
                {
                    throw new Exception("Connection address cannot be null.");
                }
                _ConnectionAddress = value;
            }
        }

        /// <summary>
        /// Gets the port.
        /// </summary>
        /// <value>The port.</value>
        public int Port { get; set; }

        /// <summary>
        /// Gets the candidate type.
        /// </summary>
        /// <value>The candidate type.</value>
        public string CandidateType
        {
            get { return _CandidateType; }
            set
            {
                if (value == null)
                {
                    throw new Exception("Candidate type cannot be null.");
                }
                _CandidateType = value;
            }
        }

        /// <summary>
        /// Gets the related address.
        /// </summary>
        /// <value>The related address.</value>
        public string RelatedAddress { get; set; }

        /// <summary>
        /// Gets the related port.
        /// </summary>
        /// <value>The related port.</value>
        public int RelatedPort { get; set; }

        /// <summary>
        /// Gets the extensions.
        /// </summary>
        /// <value>The extensions.</value>
        public Dictionary<string, string> Extensions { get; private set; }

        /// <summary>
        /// Called to initialize.
        /// </summary>
        private CandidateAttribute()
        {
            AttributeType = VALMEBEX.IceLink.Sdp.AttributeType.IceCandidateAttribute;
            MultiplexingCategory = AttributeCategory.Transport;
        }

        /// <summary>
        /// Constructs the specified foundation, priority, connection address, port, candidate type and component id.
        /// </summary>
        /// <param name="foundation">Foundation.</param>
        /// <param name="priority">Priority.</param>
        /// <param name="connectionAddress">Connection address.</param>
        /// <param name="port">Port.</param>
        /// <param name="candidateType">Candidate type.</param>
        /// <param name="componentId">Component identifier.</param>
        public CandidateAttribute(string foundation, long priority, string connectionAddress, int port, string candidateType, int componentId) : this(foundation, priority, connectionAddress, port, candidateType, null, 0, "udp", componentId) { }

        /// <summary>
        /// Constructs the specified foundation, priority, connection address, port, candidate type, component id and protocol
        /// </summary>
        /// <param name="foundation">Foundation.</param>
        /// <param name="priority">Priority.</param>
        /// <param name="connectionAddress">Connection address.</param>
        /// <param name="port">Port.</param>
        /// <param name="candidateType">Candidate type.</param>
        /// <param name="relatedAddress">Related address.</param>
        /// <param name="relatedPort">Related port.</param>
        /// <param name="protocol">Protocol (UDP/TCP).</param>
        /// <param name="componentId">Component identifier.</param>
        public CandidateAttribute(string foundation, long priority, string connectionAddress, int port, string candidateType, string relatedAddress, int relatedPort, string protocol, int componentId) : this()
        {
            Foundation = foundation;
            Protocol = protocol;
            Priority = priority;
            ConnectionAddress = connectionAddress;
            Port = port;
            CandidateType = candidateType;
            RelatedAddress = relatedAddress;
            RelatedPort = relatedPort;
            ComponentId = componentId;
            // Extensions is never null on either construction path, so GetAttributeValue can
            // enumerate it without a check.
            Extensions = new Dictionary<string, string>();
        }

        /// <summary>
        /// Parses the value of an SDP attribute and constructs an attribute.
        /// </summary>
        /// <param name="value">The value to parse.</param>
        /// <returns>An attribute.</returns>
        public static CandidateAttribute FromAttributeValue(string value)
        {
            // The first six fields are positional and space-delimited. If a space is missing,
            // IndexOf returns -1, so Substring(0, -1) throws and no partial attribute is returned.
            var spaceIndex = value.IndexOf(" ");
            var foundation = value.Substring(0, spaceIndex);
            value = value.Substring(spaceIndex + 1);

            spaceIndex = value.IndexOf(" ");
            var componentId = ParseAssistant.ParseIntegerValue(value.Substring(0, spaceIndex));
            value = value.Substring(spaceIndex + 1);

            spaceIndex = value.IndexOf(" ");
            // The protocol is lower-cased on parse, so "UDP" and "udp" compare equal later.
            // Serialisation writes the stored value as is.
            var protocol = value.Substring(0, spaceIndex).ToLower();
            value = value.Substring(spaceIndex + 1);

            spaceIndex = value.IndexOf(" ");
            var priority = ParseAssistant.ParseLongValue(value.Substring(0, spaceIndex));
            value = value.Substring(spaceIndex + 1);

            spaceIndex = value.IndexOf(" ");
            var connectionAddress = value.Substring(0, spaceIndex);
            value = value.Substring(spaceIndex + 1);

            spaceIndex = value.IndexOf(" ");
            var port = ParseAssistant.ParseIntegerValue(value.Substring(0, spaceIndex));
            value = value.Substring(spaceIndex + 1);

            var extensions = new Dictionary<string, string>();
            var parts = value.Split(' ');

            var count = parts.Length;
            string candidateType = null, relatedAddress = null;
            var relatedPort = 0;

            // Trailing tokens are read as key/value pairs. If a key has no value (an odd token
            // count), that last key is dropped rather than read past the end of the array. For
            // example "typ host generation" keeps only typ=host.
            if (count % 2 == 1)
            {
                count--;
            }
            for (var i = 0; i < count; i += 2)
            {
                var key = parts[i];
                var val = parts[i + 1];
                if (key == "typ")
                {
                    candidateType = val;
                }
                else if (key == "raddr")
                {
                    relatedAddress = val;
                }
                else if (key == "rport")
                {
                    relatedPort = ParseAssistant.ParseIntegerValue(val);
                }
                else
                {
                    // Unrecognised pairs are kept in Extensions and written back after typ, raddr
                    // and rport when serialising. Insertion order is not guaranteed by Dictionary,
                    // and a repeated key keeps its last value.
                    extensions[key] = val;
                }
            }

            // Object-initialiser assignment runs the null-checking setters. If there is no "typ"
            // pair, CandidateType stays null and the setter throws.
            return new CandidateAttribute()
            {
                Foundation = foundation,
                ComponentId = componentId,
                Protocol = protocol,
                Priority = priority,
                ConnectionAddress = connectionAddress,
                Port = port,
                Extensions = extensions,
                CandidateType = candidateType,
                RelatedAddress = relatedAddress,
                RelatedPort = relatedPort
            };
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            var outString = new StringBuilder();
            outString.Append(Foundation);
            outString.Append(" ");
            outString.Append(ComponentId.ToString());
            outString.Append(" ");
            outString.Append(Protocol);
            outString.Append(" ");
            outString.Append(Priority.ToString());
            outString.Append(" ");
            outString.Append(ConnectionAddress);
            outString.Append(" ");
            outString.Append(Port.ToString());
            outString.Append(" ");
            outString.Append("typ");
            outString.Append(" ");
            outString.Append(CandidateType);
            // raddr and rport are written only for non-host candidates that have a related
            // address, so a host candidate never emits them even when RelatedAddress is set.
            if (CandidateType != VALMEBEX.IceLink.Sdp.Ice.CandidateType.Host && RelatedAddress != null)
            {
                outString.Append(" ");
                outString.Append("raddr");
                outString.Append(" ");
                outString.Append(RelatedAddress);
                outString.Append(" ");
                outString.Append("rport");
                outString.Append(" ");
                outString.Append(RelatedPort.ToString());
            }
            foreach (var key in Extensions.Keys)
            {
                outString.Append(" ");
                outString.Append(key);
                outString.Append(" ");
                outString.Append(Extensions[key]);
            }
            return outString.ToString();
        }
    }

    /// <summary>
    /// The candidate types indicated as the candidate 'type'.
    /// </summary>
    public static class CandidateType
    {
        /// <summary>
        /// Gets the host candidate type
        /// </summary>
        /// <value>The candidate type (host).</value>
        public static string Host
        {
            get
            {
                return "host";
            }
        }

        /// <summary>
        /// Gets the server reflexive candidate type
        /// </summary>
        /// <value>The candidate type (srflx).</value>
        public static string ServerReflexive
        {
            get
            {
                return "srflx";
            }
        }

        /// <summary>
        /// Gets the peer reflexive candidate type
        /// </summary>
        /// <value>The candidate type (prflx).</value>
        public static string PeerReflexive
        {
            get
            {
                return "prflx";
            }
        }

        /// <summary>
        /// Gets the relayed candidate type
        /// </summary>
        /// <value>The candidate type (relay).</value>
        public static string Relayed
        {
            get
            {
                return "relay";
            }
        }
    }

    /// <summary>
    /// Represents an ICE fingerprint attribute.
    /// </summary>
    public class FingerprintAttribute : Attribute
    {
        /// <summary>
        /// Gets the hash function.
        /// </summary>
        /// <value>The hash function.</value>
        public string HashFunction { get; private set; }

        /// <summary>
        /// Gets the fingerprint.
        /// </summary>
        /// <value>The fingerprint.</value>
        public string Fingerprint { get; private set; }

        /// <summary>
        /// Called to initialize.
        /// </summary>
        private FingerprintAttribute()
        {
            AttributeType = VALMEBEX.IceLink.Sdp.AttributeType.IceFingerprintAttribute;
            MultiplexingCategory = AttributeCategory.Transport;
        }

        /// <summary>
        /// Constructs the specified hash function and fingerprint.
        /// </summary>
        /// <param name="hashFunction">Hash function.</param>
        /// <param name="fingerprint">Fingerprint.</param>
        public FingerprintAttribute(string hashFunction, string fingerprint) : this()
        {
            HashFunction = hashFunction;
            // A fingerprint with no colon is treated as bare hex and split into pairs. For example
            // "ab12cd" becomes "ab:12:cd" and then "AB:12:CD". The odd-length case is not handled
            // here: with an odd length the last Substring(i, 2) runs past the end and throws.
            if (fingerprint.IndexOf(":") < 0)
            {
                var parts = new List<string>();
                for (var i = 0; i < fingerprint.Length; i += 2)
                {
                    parts.Add(fingerprint.Substring(i, 2));
                }
                fingerprint = string.Join(":", parts.ToArray());
            }
            // The fingerprint is upper-cased only on this constructor path. FromAttributeValue
            // sets the property directly, so a parsed fingerprint keeps the case and separators it
            // arrived with.
            Fingerprint = fingerprint.ToUpper();
        }

        /// <summary>
        /// Parses the value of an SDP attribute and constructs an attribute.
        /// </summary>
        /// <param name="value">The value to parse.</param>
        /// <returns>An attribute.</returns>
        public static FingerprintAttribute FromAttributeValue(string value)
        {
            var spaceIndex = value.IndexOf(" ");
            var hashFunction = value.Substring(0, spaceIndex);
            value = value.Substring(spaceIndex + 1);

            // Everything after the first space is kept as the fingerprint, including any further
            // spaces, with no reformatting.
            var fingerprint = value;
            return new FingerprintAttribute() {
                HashFunction = hashFunction,
                Fingerprint = fingerprint
            };
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            var outString = new StringBuilder();
            outString.Append(HashFunction);
            outString.Append(" ");
            outString.Append(Fingerprint);
            return outString.ToString();
        }
    }

    /// <summary>
    /// Represents an ICE lite attribute.
    /// </summary>
    public class LiteAttribute : Attribute
    {
        /// <summary>
        /// Initializes the attribute.
        /// </summary>
        public LiteAttribute()
        {
            AttributeType = VALMEBEX.IceLink.Sdp.AttributeType.IceLiteAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Parses the value of an SDP attribute and constructs an attribute.
        /// </summary>
        /// <param name="value">The value to parse.</param>
        /// <returns>An attribute.</returns>
        public static LiteAttribute FromAttributeValue(string value)
        {
            return new LiteAttribute();
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            return null;
        }
    }

    /// <summary>
    /// Represents an ICE mismatch attribute.
    /// </summary>
    public class MismatchAttribute : Attribute
    {
        /// <summary>
        /// Initializes the attribute.
        /// </summary>
        public MismatchAttribute()
        {
            AttributeType = VALMEBEX.IceLink.Sdp.AttributeType.IceMismatchAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Parses the value of an SDP attribute and constructs an attribute.
        /// </summary>
        /// <param name="value">The value to parse.</param>
        /// <returns>An attribute.</returns>
        public static MismatchAttribute FromAttributeValue(string value)
        {
            return new MismatchAttribute();
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            return null;
        }
    }

    /// <summary>
    /// Represents an ICE options attribute.
    /// </summary>
    public class OptionsAttribute : Attribute
    {
        private List<OptionTag> _Tags = new List<OptionTag>();

        /// <summary>
        /// Gets or sets a value indicating whether this ice options attribute has the trickle option set.
        /// </summary>
        public bool TrickleOptionSet
        {
            get
            {
                foreach (var tag in Tags)
                {
                    if (tag.Type == OptionTagType.Trickle)
                    {
                        return true;
                    }
                }
                return false;
            }
            set
            {
                if (value)
                {
                    foreach (var tag in Tags)
                    {
                        if (tag.Type == OptionTagType.Trickle)
                        {
                            return;
                        }
                    }
                    // A tag is added only when no trickle tag is already present, so setting true
                    // twice never creates a duplicate.
                    Tags.Add(new TrickleIceOptionTag());
                }
                else
                {
                    OptionTag toRemove = null;
                    foreach (var tag in Tags)
                    {
                        if (tag.Type == OptionTagType.Trickle)
                        {
                            toRemove = tag;
                        }
                    }
                    // Only the last trickle tag found is removed. List.Remove(null) is a harmless
                    // no-op when none exists.
                    Tags.Remove(toRemove);
                }
            }
        }

        /// <summary>
        /// Gets the list of tags included in this ICE options attribute.
        /// </summary>
        public List<OptionTag> Tags
        {
            get { return _Tags; }
            set
            {
                _Tags = value;
            }
        }

        /// <summary>
        /// Constructs an empty options attribute.
        /// </summary>
        private OptionsAttribute()
        {
            AttributeType = VALMEBEX.IceLink.Sdp.AttributeType.IceOptionsAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Constructs an options attribute with the provided list of tags.
        /// <param name="tags">List of tags to be enabled.</param>
        /// </summary>
        public OptionsAttribute(List<OptionTag> tags) : this()
        {
            // A null list is replaced with an empty one so that TrickleOptionSet and serialisation
            // can iterate without a check.
            if (tags == null)
            {
                tags = new List<OptionTag>();
            }
            Tags = tags;
        }

        /// <summary>
        /// Parses the value of an SDP attribute and constructs an attribute.
        /// </summary>
        /// <param name="value">The value to parse.</param>
        /// <returns>An attribute.</returns>
        public static OptionsAttribute FromAttributeValue(string value)
        {
            // Each space-separated token becomes a tag, and unknown option strings are kept as
            // UnknownIceOptionTag so they can be written back. Consecutive spaces produce empty
            // tokens, which are kept too.
            var tagStrings = value.Split(' ');
            var tags = new List<OptionTag>();
            foreach (var tagString in tagStrings)
            {
                var tag = OptionTag.Parse(tagString);
                if (tag != null)
                {
                    tags.Add(tag);
                }
            }
            return new OptionsAttribute()
            {
                Tags = tags
            };
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            // Tags has a public setter and can be set to null. In that case the serialised value
            // is an empty string rather than an exception.
            if (Tags == null)
            {
                return "";
            }
            var count = Tags.Count;
            var strings = new string[count];
            for (var i = 0; i < count; i++)
            {
                strings[i] = Tags[i].ToString();
            }
            return string.Join(" ", strings);
        }
    }

    /// <summary>
    /// Represents a tag for the ICE 'options' attribute
    /// </summary>
    public abstract class OptionTag
    {
        /// <summary>
        /// Gets the string value for the trickle configuration option
        /// </summary>
        public static string Trickle
        {
            get
            {
                return "trickle";
            }
        }

        /// <summary>
        /// The type of this option tag.
        /// </summary>
        public OptionTagType Type
        {
            get; protected set;
        }

        /// <summary>
        /// Parses an option string to determine what type of option tag should be instantiated.
        /// </summary>
        /// <param name="tagString">The option string</param>
        /// <returns>An instantiated IceOptionsTag of the appropriate type.</returns>
        public static OptionTag Parse(string tagString)
        {
            // The comparison is exact and case-sensitive, so "Trickle" becomes an unknown tag
            // rather than a trickle tag.
            if (tagString == Trickle)
            {
                return new TrickleIceOptionTag();
            }
            else
            {
                return new UnknownIceOptionTag(tagString);
            }
        }
        protected OptionTag() { }

        public abstract override string ToString();
    }

    /// <summary>
    /// Represents an ICE password attribute.
    /// </summary>
    public class PasswordAttribute : Attribute
    {
        /// <summary>
        /// Gets the password.
        /// </summary>
        /// <value>The password.</value>
        public string Password { get; private set; }

        /// <summary>
        /// Constructs the password attribute with a generated password.
        /// </summary>
        public PasswordAttribute() : this(GeneratePassword())
        {
        }

        /// <summary>
        /// Constructs the specified password.
        /// </summary>
        /// <param name="password">Password.</param>
        public PasswordAttribute(string password)
        {
            this.AttributeType = VALMEBEX.IceLink.Sdp.AttributeType.IcePasswordAttribute;
            // The length is tested before anything else is checked, so a null password throws
            // NullReferenceException here rather than the message below. Lengths 22 and 256 are
            // both accepted.
            if (password.Length < 22 || password.Length > 256)
            {
                throw new Exception("password must be at least 22 characters long up to 256 characters.");
            }

            Password = password;
            this.MultiplexingCategory = VALMEBEX.IceLink.Sdp.AttributeCategory.Transport;
        }

        /// <summary>
        /// Parses the value of an SDP attribute and constructs an attribute.
        /// </summary>
        /// <param name="value">The value to parse.</param>
        /// <returns>An attribute.</returns>
        public static PasswordAttribute FromAttributeValue(string value)
        {
            // Parsing goes through the validating constructor, so a received password shorter than
            // 22 or longer than 256 characters makes this method throw instead of returning an
            // attribute.
            return new PasswordAttribute(value);
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            return Password;
        }

        /// <summary>
        /// Generates a random password.
        /// </summary>
        /// <returns>A random password.</returns>
        public static string GeneratePassword()
        {
            // A GUID string without hyphens is 32 hex characters, which falls inside the 22 to 256
            // length range that the constructor enforces, so a generated password never trips that
            // check.
            return Guid.NewGuid().ToString().Replace("-", "");
        }
    }
}
