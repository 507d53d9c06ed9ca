using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A creation argument.
    /// </summary>
    internal class SDPAttributeCreationArgs
    {
        /// <summary>
        /// Create the creation arguments.
        /// </summary>
        /// <param name="value">The value string.</param>
        public SDPAttributeCreationArgs(string value)
        {
            // Surrounding whitespace is trimmed once here, so every creation delegate gets a
            // trimmed value; null is passed through unchanged.
            if (value != null) 
            { 
                value = value.Trim();
            }

            Value = value; 
        }

        /// <summary>
        /// The value string.
        /// </summary>
        public string Value
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// A creation registration.
    /// </summary>
    internal class SDPAttributeRegistration
    {
        /// <summary>
        /// Create the registration object.
        /// </summary>
        /// <param name="name">The attribute name.</param>
        /// <param name="sessionLevel">Whether the attribute can be at the session level.</param>
        /// <param name="mediaLevel">Whether the attribute can be at the media level.</param>
        /// <param name="creationDelegate">The creation delegate to use.</param>
        public SDPAttributeRegistration(string name, bool sessionLevel, bool mediaLevel, SDPAttributeCreationDelegate creationDelegate)
        {
            // The two level flags record where the attribute may appear; this class does not
            // enforce them.
            Name = name;
            SessionLevel = sessionLevel;
            MediaLevel = mediaLevel;
            CreationDelegate = creationDelegate;
        }

        /// <summary>
        /// The attribute name.
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Whether the attribute can be at the session level.
        /// </summary>
        public bool SessionLevel
        {
            get;
            set;
        }

        /// <summary>
        /// Whether the attribute can be at the media level.
        /// </summary>
        public bool MediaLevel
        {
            get;
            set;
        }

        /// <summary>
        /// The creation delegate to use.
        /// </summary>
        public SDPAttributeCreationDelegate CreationDelegate
        {
            get;
            set;
        }
    }
}

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An SDP attribute line ("a=name" or "a=name:value").
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc4566#section-5.13">RFC 4566 Section 5.13</a> for more information.
    /// </remarks>
    public abstract class SDPAttribute
    {
        /// <summary>
        /// Keyed by the class name; Parse returns the first registration whose name matches.
        /// </summary>
        private static Dictionary<string, SDPAttributeRegistration> RegisteredAttributes = new Dictionary<string, SDPAttributeRegistration>();
        private static object RegisteredAttributesLock = new object();

        static SDPAttribute()
        {
            RegisterAttribute(typeof(SDPCategoryAttribute), "cat", true, false, (e) => SDPCategoryAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPCharacterSetAttribute), "charset", true, false, (e) => SDPCharacterSetAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPConferenceTypeAttribute), "type", true, false, (e) => SDPConferenceTypeAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPCryptoAttribute), "crypto", true, true, (e) => SDPCryptoAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPFormatParametersAttribute), "fmtp", false, true, (e) => SDPFormatParametersAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPFrameRateAttribute), "framerate", false, true, (e) => SDPFrameRateAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPInactiveAttribute), "inactive", true, true, (e) => SDPInactiveAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPKeywordsAttribute), "keywds", true, false, (e) => SDPKeywordsAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPLanguageAttribute), "lang", true, true, (e) => SDPLanguageAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPOrientationAttribute), "orient", false, true, (e) => SDPOrientationAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPReceiveOnlyAttribute), "recvonly", true, true, (e) => SDPReceiveOnlyAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPSdpLanguageAttribute), "sdplang", true, true, (e) => SDPSdpLanguageAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPSendOnlyAttribute), "sendonly", true, true, (e) => SDPSendOnlyAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPSendReceiveAttribute), "sendrecv", true, true, (e) => SDPSendReceiveAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPSetupAttribute), "setup", true, true, (e) => SDPSetupAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPToolAttribute), "tool", true, false, (e) => SDPToolAttribute.FromValue(e.Value));

            // ICE (RFC 5245)
            RegisterAttribute(typeof(SDPCandidateAttribute), "candidate", false, true, (e) => SDPCandidateAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPFingerprintAttribute), "fingerprint", true, true, (e) => SDPFingerprintAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPIceLiteAttribute), "ice-lite", true, false, (e) => SDPIceLiteAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPIceMismatchAttribute), "ice-mismatch", false, true, (e) => SDPIceMismatchAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPIceOptionsAttribute), "ice-options", true, false, (e) => SDPIceOptionsAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPIcePasswordAttribute), "ice-pwd", true, true, (e) => SDPIcePasswordAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPIceUfragAttribute), "ice-ufrag", true, true, (e) => SDPIceUfragAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPRemoteCandidatesAttribute), "remote-candidates", false, true, (e) => SDPRemoteCandidatesAttribute.FromValue(e.Value));

            // RTP/RTCP (RFC 3605, 4585, 5576, 5761)
            RegisterAttribute(typeof(SDPRtpMapAttribute), "rtpmap", false, true, (e) => SDPRtpMapAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPSsrcAttribute), "ssrc", false, true, (e) => SDPSsrcAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPRtcpAttribute), "rtcp", false, true, (e) => SDPRtcpAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPRtcpFeedbackAttribute), "rtcp-fb", false, true, (e) => SDPRtcpFeedbackAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPRtcpMuxAttribute), "rtcp-mux", false, true, (e) => SDPRtcpMuxAttribute.FromValue(e.Value));

            // SCTP (data channels)
            RegisterAttribute(typeof(SDPSctpMapAttribute), "sctpmap", false, true, (e) => SDPSctpMapAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPSctpPortAttribute), "sctp-port", false, true, (e) => SDPSctpPortAttribute.FromValue(e.Value));
            RegisterAttribute(typeof(SDPSctpMaxMessageSizeAttribute), "max-message-size", false, true, (e) => SDPSctpMaxMessageSizeAttribute.FromValue(e.Value));
        }

        /// <summary>
        /// Registering the same type again replaces its earlier name and delegate.
        /// </summary>
        internal static void RegisterAttribute(Type type, string name, bool sessionLevel, bool mediaLevel, SDPAttributeCreationDelegate creationDelegate)
        {
            lock (RegisteredAttributesLock)
            {
                RegisteredAttributes[type.Name] = new SDPAttributeRegistration(name, sessionLevel, mediaLevel, creationDelegate);
            }
        }

        /// <summary>
        /// Gets the registered attribute name of a type, or null.
        /// </summary>
        /// <param name="type">The attribute type.</param>
        /// <returns>The attribute name.</returns>
        public static string GetName(Type type)
        {
            lock (RegisteredAttributesLock)
            {
                SDPAttributeRegistration registration = null;
                if (RegisteredAttributes.TryGetValue(type.Name, out registration))
                {
                    return registration.Name;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the value (the text after the colon), or null for a flag attribute.
        /// </summary>
        internal abstract string GetValue();

        /// <summary>
        /// Creates an attribute of the registered type; an unregistered name gives an SDPUnknownAttribute.
        /// </summary>
        /// <param name="name">The attribute name.</param>
        /// <param name="value">The attribute value.</param>
        /// <returns>The attribute.</returns>
        public static SDPAttribute CreateAttribute(string name, string value)
        {
            SDPAttributeCreationDelegate creationDelegate = null;
            lock (RegisteredAttributesLock)
            {
                foreach (SDPAttributeRegistration registration in RegisteredAttributes.Values)
                {
                    if (registration.Name == name)
                    {
                        creationDelegate = registration.CreationDelegate;
                        break;
                    }
                }
            }
            if (creationDelegate == null)
            {
                return new SDPUnknownAttribute(name, value);
            }
            return creationDelegate(new SDPAttributeCreationArgs(value));
        }

        /// <summary>
        /// Parses an attribute line, with or without its "a=" prefix.
        /// </summary>
        /// <param name="s">The string representation.</param>
        /// <returns>The parsed attribute.</returns>
        public static SDPAttribute Parse(string s)
        {
            s = s.Trim();
            if (s.StartsWith("a="))
            {
                s = s.Substring(2);
            }
            int colonIndex = s.IndexOf(":");
            if (colonIndex == -1)
            {
                return CreateAttribute(s, null);
            }
            return CreateAttribute(s.Substring(0, colonIndex), s.Substring(colonIndex + 1));
        }

        /// <summary>
        /// Gets the string representation ("a=name[:value]").
        /// </summary>
        /// <returns>The string representation.</returns>
        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            b.Append("a=");
            if (this is SDPUnknownAttribute)
            {
                b.Append(((SDPUnknownAttribute)this).Name);
            }
            else
            {
                b.Append(GetName(GetType()));
            }
            string value = GetValue();
            if (value != null)
            {
                b.Append(":"); b.Append(value);
            }
            return b.ToString();
        }
    }
}
