using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Maps an RTP payload type to an encoding ("a=rtpmap:payload-type encoding-name/clock-rate[/parameters]").
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc4566#section-6">RFC 4566 Section 6</a> for more information.
    /// Media attribute.
    /// </remarks>
    public class SDPRtpMapAttribute : SDPAttribute
    {
        /// <summary>
        /// The static payload types of RFC 3551, used when a media line lists one without an rtpmap.
        /// </summary>
        private static Dictionary<int, SDPRtpMapAttribute> RegisteredPayloadTypes = new Dictionary<int, SDPRtpMapAttribute>();

        static SDPRtpMapAttribute()
        {
            RegisterPayloadType(new SDPRtpMapAttribute(0, "PCMU", 8000));
            RegisterPayloadType(new SDPRtpMapAttribute(3, "GSM", 8000));
            RegisterPayloadType(new SDPRtpMapAttribute(4, "G723", 8000));
            RegisterPayloadType(new SDPRtpMapAttribute(5, "DVI4", 8000));
            RegisterPayloadType(new SDPRtpMapAttribute(6, "DVI4", 16000));
            RegisterPayloadType(new SDPRtpMapAttribute(7, "LPC", 8000));
            RegisterPayloadType(new SDPRtpMapAttribute(8, "PCMA", 8000));
            RegisterPayloadType(new SDPRtpMapAttribute(9, "G722", 8000));
            RegisterPayloadType(new SDPRtpMapAttribute(10, "L16", 44100, "2"));
            RegisterPayloadType(new SDPRtpMapAttribute(11, "L16", 44100));
            RegisterPayloadType(new SDPRtpMapAttribute(12, "QCELP", 8000));
            RegisterPayloadType(new SDPRtpMapAttribute(13, "CN", 8000));
            RegisterPayloadType(new SDPRtpMapAttribute(14, "MPA", 90000));
            RegisterPayloadType(new SDPRtpMapAttribute(15, "G728", 8000));
            RegisterPayloadType(new SDPRtpMapAttribute(16, "DVI4", 11025));
            RegisterPayloadType(new SDPRtpMapAttribute(17, "DVI4", 22050));
            RegisterPayloadType(new SDPRtpMapAttribute(18, "G729", 8000));
            RegisterPayloadType(new SDPRtpMapAttribute(25, "CelB", 90000));
            RegisterPayloadType(new SDPRtpMapAttribute(26, "JPEG", 90000));
            RegisterPayloadType(new SDPRtpMapAttribute(28, "nv", 90000));
            RegisterPayloadType(new SDPRtpMapAttribute(31, "H261", 90000));
            RegisterPayloadType(new SDPRtpMapAttribute(32, "MPV", 90000));
            RegisterPayloadType(new SDPRtpMapAttribute(33, "MP2T", 90000));
            RegisterPayloadType(new SDPRtpMapAttribute(34, "H263", 90000));
        }

        private static void RegisterPayloadType(SDPRtpMapAttribute attribute)
        {
            RegisteredPayloadTypes[attribute.PayloadType] = attribute;
        }

        /// <summary>
        /// Gets the mapping of a static payload type, or null.
        /// </summary>
        /// <param name="payloadType">The payload type.</param>
        /// <returns>The attribute.</returns>
        public static SDPRtpMapAttribute FromRegisteredPayloadType(int payloadType)
        {
            SDPRtpMapAttribute attribute = null;
            if (RegisteredPayloadTypes.TryGetValue(payloadType, out attribute))
            {
                return new SDPRtpMapAttribute(attribute.PayloadType, attribute.EncodingName, attribute.ClockRate, attribute.EncodingParameters);
            }
            return null;
        }

        /// <summary>
        /// Creates an RTP map attribute.
        /// </summary>
        /// <param name="payloadType">The payload type.</param>
        /// <param name="encodingName">The encoding name.</param>
        /// <param name="clockRate">The clock rate.</param>
        public SDPRtpMapAttribute(int payloadType, string encodingName, long clockRate)
            : this(payloadType, encodingName, clockRate, null)
        { }

        /// <summary>
        /// Creates an RTP map attribute.
        /// </summary>
        /// <param name="payloadType">The payload type.</param>
        /// <param name="encodingName">The encoding name.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="encodingParameters">The encoding parameters (e.g. the audio channel count), or null.</param>
        public SDPRtpMapAttribute(int payloadType, string encodingName, long clockRate, string encodingParameters)
        {
            if (encodingName == null) { throw new Exception("encodingName cannot be null."); }

            PayloadType = payloadType;
            EncodingName = encodingName;
            ClockRate = clockRate;
            EncodingParameters = encodingParameters;
        }

        /// <summary>
        /// Gets the payload type.
        /// </summary>
        public int PayloadType { get; private set; }

        /// <summary>
        /// Gets the encoding name.
        /// </summary>
        public string EncodingName { get; private set; }

        /// <summary>
        /// Gets the clock rate.
        /// </summary>
        public long ClockRate { get; private set; }

        /// <summary>
        /// Gets the encoding parameters, or null.
        /// </summary>
        public string EncodingParameters { get; private set; }

        /// <summary>
        /// Creates an attribute of this type from the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The attribute.</returns>
        public static SDPRtpMapAttribute FromValue(string value)
        {
            int spaceIndex = value.IndexOf(" ");
            int payloadType = ParseAssistant.ParseIntegerValue(value.Substring(0, spaceIndex));
            // "opus/48000/2" splits into encoding name, clock rate and parameters.
            string[] parts = value.Substring(spaceIndex + 1).Trim().Split(new char[] { '/' }, 3);
            long clockRate = (parts.Length > 1) ? ParseAssistant.ParseLongValue(parts[1]) : 0;
            string encodingParameters = (parts.Length > 2) ? parts[2] : null;
            return new SDPRtpMapAttribute(payloadType, parts[0], clockRate, encodingParameters);
        }

        internal override string GetValue()
        {
            StringBuilder b = new StringBuilder();
            b.Append(PayloadType.ToString()); b.Append(" ");
            b.Append(EncodingName); b.Append("/");
            b.Append(ClockRate.ToString());
            if (!string.IsNullOrEmpty(EncodingParameters))
            {
                b.Append("/"); b.Append(EncodingParameters);
            }
            return b.ToString();
        }
    }
}
