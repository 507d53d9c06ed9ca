using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an SDP rtcp-fb attribute.
    /// </summary>
    public class SDPRtcpFeedbackAttribute : SDPAttribute
    {
        private SDPRtcpFeedbackAttribute()
        {
        }

        /// <summary>
        /// Creates a new instance of the VALMEBEX.IceLink.SDPRtcpFeedbackAttribute class.
        /// </summary>
        /// <param name="payloadType">The payload type.</param>
        /// <param name="type">The RTCP feedback message type.</param>
        public SDPRtcpFeedbackAttribute(int payloadType, string type)
            : this(payloadType, type, null)
        {
        }

        /// <summary>
        /// Creates a new instance of the VALMEBEX.IceLink.SDPRtcpFeedbackAttribute class.
        /// </summary>
        /// <param name="payloadType">The payload type.</param>
        /// <param name="type">The RTCP feedback message type.</param>
        /// <param name="subtype">The RTCP feedback message subtype.</param>
        public SDPRtcpFeedbackAttribute(int payloadType, string type, string subtype)
        {
            PayloadType = payloadType;
            Type = type;
            SubType = subtype;
        }

        #region Properties

        /// <summary>
        /// Sets the payload type.
        /// </summary>
        public int PayloadType
        {
            get;
            set;
        }

        /// <summary>
        /// Sets the RTCP feedback message type.
        /// </summary>
        public string Type
        {
            get;
            set;
        }

        /// <summary>
        /// Sets the RTCP feedback message subtype.
        /// </summary>
        public string SubType
        {
            get;
            set;
        }

        #endregion

        #region Parsing

        /// <summary>
        /// Parses the attribute value to initialize an VALMEBEX.IceLink.SDPRtcpFeedbackAttribute.
        /// </summary>
        /// <param name="value">A string containing a valid attribute value.</param>
        /// <returns>An SDP rtcp-fb attribute.</returns>
        public static SDPRtcpFeedbackAttribute FromValue(string value)
        {
            // -1 stands for the "*" wildcard and is written back as "*" by GetValue.
            int payloadType = -1;

            int idx = value.IndexOf(" ");
            if (idx < 0)
            {
                Log.Error("Could not parse SDP attribute (RTCP feedback): " + value);
                return null;
            }
            string payloadTypeString = value.Substring(0, idx);
            // The value has the form "payloadType type [subtype]"; everything after the second
            // space, spaces included, becomes the subtype.
            if (payloadTypeString != "*")
            {
                // Parsed by ParseAssistant; a token that is not a number is not rejected here.
                payloadType = ParseAssistant.ParseIntegerValue(payloadTypeString);
            }
            value = value.Substring(idx + 1);

            string type = value;
            string subType = null;
            idx = value.IndexOf(" ");
            if (idx >= 0)
            {
                type = value.Substring(0, idx);
                value = value.Substring(idx + 1);
                subType = value;
            }

            return new SDPRtcpFeedbackAttribute()
            {
                PayloadType = payloadType,
                Type = type,
                SubType = subType
            };
        }

        #endregion

        #region ToValue

        internal override string GetValue()
        {
            // Any negative payload type comes out as "*".
            string valueString = PayloadType >= 0 ? PayloadType.ToString() : "*";

            if (SubType == null)
            {
                return string.Format("{0} {1}", valueString, Type);
            }
            else
            {
                return string.Format("{0} {1} {2}", valueString, Type, SubType);
            }
        }

        #endregion
    }
}
