/*
 * Converts between SDP attribute lines and typed attribute objects through a static registry that
 * maps each concrete attribute type to its SDP name, the levels it may appear at, and a factory.
 * The static constructor fills the registry before any static member or instance is used, so Parse
 * and CreateAttribute see the full table. Parse strips the two-character prefix, splits the rest
 * at the first colon and hands name and value to CreateAttribute, which finds the registration by
 * name and calls its factory, or falls back to UnknownAttribute. ToString goes the other way,
 * writing "a=", the registered name and, when the subclass supplies one, a colon and the value.
 * Every read or write of the registry happens inside a lock on one shared object.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.IceLink.Sdp
{
    /// 
    /// Describes a generic attribute object.
    /// 
    public abstract class Attribute
    {
        #region Members
        
        /// <summary>
        /// Keyed by Type.FullName, not by SDP name, so finding a registration from a parsed name
        /// means scanning every entry (see CreateAttribute), while type-based lookups are direct.
        /// </summary>
        private static Dictionary<string, AttributeRegistration> RegisteredAttributes = new Dictionary<string, AttributeRegistration>();
        /// <summary>
        /// Guards every read and write of RegisteredAttributes, including the writes made by the
        /// static constructor through RegisterAttribute.
        /// </summary>
        private static object RegisteredAttributesLock = new object();
        /// <summary>
        /// Compared by exact string equality in IsSessionLevel, IsMediaLevel and ToString, so only
        /// UnknownAttribute itself gets the special handling, not a type derived from it.
        /// </summary>
        private static string UnknownAttributeTypeName = typeof(UnknownAttribute).FullName;
        
        #endregion

        #region Properties

        /// 
        /// The attribute type.
        /// 
        public AttributeType AttributeType
        {
            // AttributeCollection turns this value into its grouping key with ToString, so two
            // attributes with the same AttributeType land in the same list there.
            get;
            set;
        }

        /// <summary>
        /// Only subclasses can assign it; the subclass constructors shown here set it to
        /// AttributeCategory.Normal.
        /// </summary>
        public AttributeCategory MultiplexingCategory
        {
            get;
            protected set;
        }

        /// <summary>
        /// Returning null makes ToString omit the colon entirely, giving for example
        /// "a=bundle-only"; an empty string would still write the colon, giving "a=name:".
        /// </summary>
        protected abstract string GetAttributeValue();

        #endregion

        #region Constructors

        /// <summary>
        /// Each call passes the type, the SDP name, a session-level flag, then a media-level flag,
        /// then the factory; for example "group" is true/false, so IsSessionLevel returns true and
        /// IsMediaLevel false for GroupAttribute.
        /// </summary>
        static Attribute()
        {
            RegisterAttribute(typeof(GroupAttribute), "group", true, false,
                CreateSDPGroupAttribute);
            RegisterAttribute(typeof(CategoryAttribute), "cat", true, false,
                CreateSDPCategoryAttribute);
            RegisterAttribute(typeof(CharacterSetAttribute), "charset", true, false,
                CreateSDPCharacterSetAttribute);
            RegisterAttribute(typeof(ConferenceTypeAttribute), "type", true, false,
                CreateSDPConferenceTypeAttribute);
            RegisterAttribute(typeof(ContentAttribute), "content", false, true,
                CreateSDPContentAttribute);
            RegisterAttribute(typeof(CryptoAttribute), "crypto", true, true,
                CreateSDPCryptoAttribute);
            RegisterAttribute(typeof(FormatParametersAttribute), "fmtp", false, true,
                CreateSDPFormatParametersAttribute);
            RegisterAttribute(typeof(FrameRateAttribute), "framerate", false, true,
                CreateSDPFrameRateAttribute);
            RegisterAttribute(typeof(InactiveAttribute), "inactive", true, true,
                CreateSDPInactiveAttribute);
            RegisterAttribute(typeof(KeywordsAttribute), "keywds", true, false,
                CreateSDPKeywordsAttribute);
            RegisterAttribute(typeof(LanguageAttribute), "lang", true, true,
                CreateSDPLanguageAttribute);
            RegisterAttribute(typeof(MaxPacketTimeAttribute), "maxptime", false, true,
                CreateSDPMaxPacketTimeAttribute);
            RegisterAttribute(typeof(OrientationAttribute), "orient", false, true,
                CreateSDPOrientationAttribute);
            RegisterAttribute(typeof(PacketTimeAttribute), "ptime", false, true,
                CreateSDPPacketTimeAttribute);
            RegisterAttribute(typeof(QualityAttribute), "quality", false, true,
                CreateSDPQualityAttribute);
            RegisterAttribute(typeof(ReceiveOnlyAttribute), "recvonly", true, true,
                CreateSDPReceiveOnlyAttribute);
            RegisterAttribute(typeof(SdpLanguageAttribute), "sdplang", true, true,
                CreateSDPSdpLanguageAttribute);
            RegisterAttribute(typeof(SendOnlyAttribute), "sendonly", true, true,
                CreateSDPSendOnlyAttribute);
            RegisterAttribute(typeof(SendReceiveAttribute), "sendrecv", true, true,
                CreateSDPSendReceiveAttribute);
            RegisterAttribute(typeof(SetupAttribute), "setup", true, true,
                CreateSDPSetupAttribute);
            RegisterAttribute(typeof(ToolAttribute), "tool", true, false,
                CreateSDPToolAttribute);
            RegisterAttribute(typeof(MediaStreamIdSemanticAttribute), "msid-semantic", true, true,
                CreateSDPMediaStreamIdSemanticAttribute);
            RegisterAttribute(typeof(MediaStreamIdAttribute), "mid", true, true,
                CreateSDPMediaStreamIdAttribute);
            RegisterAttribute(typeof(BundleOnlyAttribute), "bundle-only", false, true,
                CreateSDPBundleOnlyAttribute);
            RegisterAttribute(typeof(MutedAttribute), "muted", false, true,
                CreateSDPMutedAttribute);

            // Registrations for the types in the Ice namespace follow; they share the one registry
            // and name lookup with the types above.
            RegisterAttribute(typeof(Ice.CandidateAttribute), "candidate", false, true,
                CreateSDPCandidateAttribute);
            RegisterAttribute(typeof(Ice.FingerprintAttribute), "fingerprint", true, true,
                CreateSDPFingerprintAttribute);
            RegisterAttribute(typeof(Ice.LiteAttribute), "ice-lite", true, false,
                CreateSDPIceLiteAttribute);
            RegisterAttribute(typeof(Ice.MismatchAttribute), "ice-mismatch", true, false,
                CreateSDPIceMismatchAttribute);
            RegisterAttribute(typeof(Ice.OptionsAttribute), "ice-options", true, true,
                CreateSDPIceOptionsAttribute);
            RegisterAttribute(typeof(Ice.PasswordAttribute), "ice-pwd", true, true,
                CreateSDPIcePasswordAttribute);
            RegisterAttribute(typeof(Ice.UfragAttribute), "ice-ufrag", true, true,
                CreateSDPIceUfragAttribute);
            RegisterAttribute(typeof(Ice.RemoteCandidatesAttribute), "remote-candidates", false, true,
                CreateSDPRemoteCandidatesAttribute);

            // Registrations for the types in the Rtp namespace; Rtp.MapAttribute and
            // Sctp.MapAttribute differ in full name, so both keys coexist in the dictionary.
            RegisterAttribute(typeof(Rtp.MapAttribute), "rtpmap", false, true,
                CreateSDPRtpMapAttribute);
            RegisterAttribute(typeof(Rtp.SsrcAttribute), "ssrc", false, true,
                CreateSDPSSRCAttribute);
            RegisterAttribute(typeof(Rtp.SsrcGroupAttribute), "ssrc-group", false, true,
                CreateSDPSSRCGroupAttribute);
            RegisterAttribute(typeof(Rtp.ExtMapAttribute), "extmap", true, true,
                CreateSDPExtMapAttribute);
            RegisterAttribute(typeof(Rtp.RidAttribute), "rid", false, true,
                CreateSDPRidAttribute);
            RegisterAttribute(typeof(Rtp.SimulcastAttribute), "simulcast", false, true,
                CreateSDPSimulcastAttribute);

            // Rtcp.Attribute is a separate type from this base class, so its full name gives it
            // its own registry key.
            RegisterAttribute(typeof(Rtcp.Attribute), "rtcp", false, true,
                CreateSDPRtcpAttribute);
            RegisterAttribute(typeof(Rtcp.FeedbackAttribute), "rtcp-fb", false, true,
                CreateSDPRtcpFeedbackAttribute);
            RegisterAttribute(typeof(Rtcp.MuxAttribute), "rtcp-mux", false, true,
                CreateSDPRtcpMuxAttribute);

            // Registrations for the types in the Sctp namespace close the table; no SDP name above
            // is registered twice, so the first match found by CreateAttribute is the only one.
            RegisterAttribute(typeof(Sctp.PortAttribute), "sctp-port", false, true,
                CreateSDPSctpPortAttribute);
            RegisterAttribute(typeof(Sctp.MapAttribute), "sctpmap", false, true,
                CreateSDPSctpMapAttribute);
            RegisterAttribute(typeof(Sctp.MaxMessageSizeAttribute), "max-message-size", false, true,
                CreateSDPSctpMaxMessageSizeAttribute);
        }

        #endregion

        #region Created Delegates

        /// <summary>
        /// Each factory below receives the value already trimmed by AttributeCreationArgs, or null
        /// when the line had no colon, and passes it straight to the subclass's FromAttributeValue.
        /// </summary>
        private static Attribute CreateSDPGroupAttribute(AttributeCreationArgs e)
        {
            return GroupAttribute.FromAttributeValue(e.Value);
        }

        /// <summary>
        /// CategoryAttribute's constructor throws when given null, so a bare "a=cat" line with no
        /// colon makes Parse throw rather than return an attribute.
        /// </summary>
        private static Attribute CreateSDPCategoryAttribute(AttributeCreationArgs e)
        {
            return CategoryAttribute.FromAttributeValue(e.Value);
        }

        /// <summary>
        /// Like the category factory, a bare "a=charset" line yields a null value and the
        /// CharacterSetAttribute constructor throws.
        /// </summary>
        private static Attribute CreateSDPCharacterSetAttribute(AttributeCreationArgs e)
        {
            return CharacterSetAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPConferenceTypeAttribute(AttributeCreationArgs e)
        {
            return ConferenceTypeAttribute.FromAttributeValue(e.Value);
        }

        /// <summary>
        /// ContentAttribute also rejects null, so "a=content" without a colon throws from Parse.
        /// </summary>
        private static Attribute CreateSDPContentAttribute(AttributeCreationArgs e)
        {
            return ContentAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPCryptoAttribute(AttributeCreationArgs e)
        {
            return CryptoAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPFormatParametersAttribute(AttributeCreationArgs e)
        {
            return FormatParametersAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPFrameRateAttribute(AttributeCreationArgs e)
        {
            return FrameRateAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPInactiveAttribute(AttributeCreationArgs e)
        {
            return InactiveAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPKeywordsAttribute(AttributeCreationArgs e)
        {
            return KeywordsAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPLanguageAttribute(AttributeCreationArgs e)
        {
            return LanguageAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPMaxPacketTimeAttribute(AttributeCreationArgs e)
        {
            return MaxPacketTimeAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPOrientationAttribute(AttributeCreationArgs e)
        {
            return OrientationAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPPacketTimeAttribute(AttributeCreationArgs e)
        {
            return PacketTimeAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPQualityAttribute(AttributeCreationArgs e)
        {
            return QualityAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPReceiveOnlyAttribute(AttributeCreationArgs e)
        {
            return ReceiveOnlyAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSdpLanguageAttribute(AttributeCreationArgs e)
        {
            return SdpLanguageAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSendOnlyAttribute(AttributeCreationArgs e)
        {
            return SendOnlyAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSendReceiveAttribute(AttributeCreationArgs e)
        {
            return SendReceiveAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSetupAttribute(AttributeCreationArgs e)
        {
            return SetupAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSSRCAttribute(AttributeCreationArgs e)
        {
            return Rtp.SsrcAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSSRCGroupAttribute(AttributeCreationArgs e)
        {
            return Rtp.SsrcGroupAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPToolAttribute(AttributeCreationArgs e)
        {
            return ToolAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPMediaStreamIdAttribute(AttributeCreationArgs e)
        {
            return MediaStreamIdAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPMediaStreamIdSemanticAttribute(AttributeCreationArgs e)
        {
            return MediaStreamIdSemanticAttribute.FromAttributeValue(e.Value);
        }

        /// <summary>
        /// BundleOnlyAttribute.FromAttributeValue ignores its argument, so any value after
        /// "a=bundle-only:" is dropped and not written back out.
        /// </summary>
        private static Attribute CreateSDPBundleOnlyAttribute(AttributeCreationArgs e)
        {
            return BundleOnlyAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPCandidateAttribute(AttributeCreationArgs e)
        {
            return Ice.CandidateAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPFingerprintAttribute(AttributeCreationArgs e)
        {
            return Ice.FingerprintAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPIceLiteAttribute(AttributeCreationArgs e)
        {
            return Ice.LiteAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPIceMismatchAttribute(AttributeCreationArgs e)
        {
            return Ice.MismatchAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPIceOptionsAttribute(AttributeCreationArgs e)
        {
            return Ice.OptionsAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPIcePasswordAttribute(AttributeCreationArgs e)
        {
            return Ice.PasswordAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPIceUfragAttribute(AttributeCreationArgs e)
        {
            return Ice.UfragAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPRemoteCandidatesAttribute(AttributeCreationArgs e)
        {
            return Ice.RemoteCandidatesAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPRtpMapAttribute(AttributeCreationArgs e)
        {
            return Rtp.MapAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPExtMapAttribute(AttributeCreationArgs e)
        {
            return Rtp.ExtMapAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPRidAttribute(AttributeCreationArgs e)
        {
            return Rtp.RidAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSimulcastAttribute(AttributeCreationArgs e)
        {
            return Rtp.SimulcastAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPRtcpAttribute(AttributeCreationArgs e)
        {
            return Rtcp.Attribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPRtcpFeedbackAttribute(AttributeCreationArgs e)
        {
            return Rtcp.FeedbackAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPRtcpMuxAttribute(AttributeCreationArgs e)
        {
            return Rtcp.MuxAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSctpMaxMessageSizeAttribute(AttributeCreationArgs e)
        {
            return Sctp.MaxMessageSizeAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSctpPortAttribute(AttributeCreationArgs e)
        {
            return Sctp.PortAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSctpMapAttribute(AttributeCreationArgs e)
        {
            return Sctp.MapAttribute.FromAttributeValue(e.Value);
        }

        /// <summary>
        /// MutedAttribute treats only the exact trimmed value "true" as muted; "false", "TRUE", any
        /// other text or null all produce an unmuted attribute.
        /// </summary>
        private static Attribute CreateSDPMutedAttribute(AttributeCreationArgs e)
        {
            return MutedAttribute.FromAttributeValue(e.Value);
        }

        #endregion

        #region Registration

        /// <summary>
        /// Indexer assignment replaces any registration already stored for the same type instead of
        /// throwing, so registering a type again overwrites its name, levels and factory.
        /// </summary>
        private static void RegisterAttribute(Type type, string name, bool sessionLevel, bool mediaLevel, Function1<AttributeCreationArgs, Attribute> creationDelegate)
        {
            lock (RegisteredAttributesLock)
            {
                RegisteredAttributes[type.FullName] = new AttributeRegistration(
                    name,
                    sessionLevel,
                    mediaLevel,
                    creationDelegate
                );
            }
        }

        /// <summary>
        /// Returns false when the type had no registration, as Dictionary.Remove reports.
        /// </summary>
        private static bool UnregisterAttribute(Type type)
        {
            lock (RegisteredAttributesLock)
            {
                return RegisteredAttributes.Remove(type.FullName);
            }
        }

        /// <summary>
        /// When the exact type has no registration, the lock is released and the search repeats for
        /// its base type, so an unregistered subclass of a registered type reports the ancestor's
        /// SDP name; the chain ends with null once it reaches a type with no base.
        /// </summary>
        public static string GetTypeName(Type type)
        {
            lock (RegisteredAttributesLock)
            {
                AttributeRegistration value = null;
                if (RegisteredAttributes.TryGetValue(type.FullName, out value))
                {
                    return value.Name;
                }
            }

            Type baseType = type.BaseType;
            if (baseType != null)
            {
                return GetTypeName(baseType);
            }

            return null;
        }

        /// <summary>
        /// UnknownAttribute is allowed at session level; a type that is not registered, including
        /// one only derived from a registered type, returns false because no base-type walk is done
        /// here.
        /// </summary>
        public static bool IsSessionLevel(Type type)
        {
            if (type.FullName == UnknownAttributeTypeName)
            {
                return true;
            }
            else
            {
                lock (RegisteredAttributesLock)
                {
                    AttributeRegistration value = null;
                    if (RegisteredAttributes.TryGetValue(type.FullName, out value))
                    {
                        return value.SessionLevel;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Mirrors IsSessionLevel using the media-level flag: UnknownAttribute counts as media
        /// level and unregistered types do not.
        /// </summary>
        public static bool IsMediaLevel(Type type)
        {
            if (type.FullName == UnknownAttributeTypeName)
            {
                return true;
            }
            else
            {
                lock (RegisteredAttributesLock)
                {
                    AttributeRegistration value = null;
                    if (RegisteredAttributes.TryGetValue(type.FullName, out value))
                    {
                        return value.MediaLevel;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Scans registrations in dictionary order comparing names with ordinal, case-sensitive
        /// equality, so "SendRecv" does not match "sendrecv" and becomes an UnknownAttribute. The
        /// matching factory runs while the lock is held, and any exception it throws propagates to
        /// the caller.
        /// </summary>
        public static Attribute CreateAttribute(string name, string value)
        {
            lock (RegisteredAttributesLock)
            {
                foreach (var registeredAttributeKey in RegisteredAttributes.Keys)
                {
                    var registeredAttribute = RegisteredAttributes[registeredAttributeKey];
                    if (registeredAttribute.Name == name)
                    {
                        return registeredAttribute.CreationDelegate(new AttributeCreationArgs(value));
                    }
                }
            }

            return new UnknownAttribute(name, value);
        }

        #endregion

        /// <summary>
        /// For a registered type this yields lines such as "a=rtcp-mux" or "a=rtpmap:" followed by
        /// the value; UnknownAttribute writes back the name it was parsed with.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("a=");

            Type type = this.GetType();
            // UnknownAttribute has no registry entry, so its name must come from the instance
            // rather than from GetTypeName.
            if (type.FullName == UnknownAttributeTypeName)
            {
                builder.Append(((UnknownAttribute)this).Name);
            }
            else
            {
                builder.Append(GetTypeName(type));
            }

            // Null means the attribute has no value part, so no colon is written.
            string value = GetAttributeValue();
            if (value != null)
            {
                builder.Append(":");
                builder.Append(value);
            }

            return builder.ToString();
        }

        /// <summary>
        /// The input must start with a two-character prefix; it is not checked, and a string
        /// shorter than two characters makes Substring throw ArgumentOutOfRangeException.
        /// </summary>
        public static Attribute Parse(string s)
        {
            // skip "a="
            s = s.Substring(2);

            string name;
            string value;

            // Only the first colon separates name from value, so "a=rtpmap:96 VP8/90000" gives
            // name "rtpmap" and value "96 VP8/90000", and any later colons stay inside the value;
            // "a=rtcp-mux" gives value null.
            int idx = s.IndexOf(":");
            if (idx == -1)
            {
                name = s;
                value = null;
            }
            else
            {
                name = s.Substring(0, idx);
                value = s.Substring(idx + 1);
            }

            return CreateAttribute(name, value);
        }
    }
}
