using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VALMEBEX.IceLink.Sdp.Rtcp;

namespace VALMEBEX.IceLink.Sdp.Rtp
{
	/// <summary>
	/// Class representing a map attribute ("a=rtpmap:") in an SDP description.
	/// </summary>
	public class MapAttribute : Attribute
    {
		/// <summary>
		/// Keyed by payload type as a decimal string, matching payloadType.ToString() in
		/// GetIanaMapAttribute.
		/// </summary>
		private static ManagedConcurrentDictionary<string, MapAttribute> _IanaMapAttributes;
		/// <summary>
		/// Static constructor.
		/// </summary>
		static MapAttribute()
        {
			_IanaMapAttributes = new ManagedConcurrentDictionary<string, MapAttribute>();

			_IanaMapAttributes.AddOrUpdate("0", new MapAttribute(0, "PCMU", 8000));
			_IanaMapAttributes.AddOrUpdate("3", new MapAttribute(3, "GSM", 8000));
			_IanaMapAttributes.AddOrUpdate("4", new MapAttribute(4, "G723", 8000));
			_IanaMapAttributes.AddOrUpdate("5", new MapAttribute(5, "DVI4", 8000));
			_IanaMapAttributes.AddOrUpdate("6", new MapAttribute(6, "DVI4", 16000));
			_IanaMapAttributes.AddOrUpdate("7", new MapAttribute(7, "LPC", 8000));
			_IanaMapAttributes.AddOrUpdate("8", new MapAttribute(8, "PCMA", 8000));
			_IanaMapAttributes.AddOrUpdate("9", new MapAttribute(9, "G722", 8000));
			// Type 10 carries "2" as its format parameters, so it serializes as "10 L16/44100/2".
			// Type 11 has none.
			_IanaMapAttributes.AddOrUpdate("10", new MapAttribute(10, "L16", 44100, "2"));
			_IanaMapAttributes.AddOrUpdate("11", new MapAttribute(11, "L16", 44100));
			_IanaMapAttributes.AddOrUpdate("12", new MapAttribute(12, "QCELP", 8000));
			_IanaMapAttributes.AddOrUpdate("13", new MapAttribute(13, "CN", 8000));
			_IanaMapAttributes.AddOrUpdate("14", new MapAttribute(14, "MPA", 90000));
			_IanaMapAttributes.AddOrUpdate("15", new MapAttribute(15, "G728", 8000));
			_IanaMapAttributes.AddOrUpdate("16", new MapAttribute(16, "DVI4", 11025));
			_IanaMapAttributes.AddOrUpdate("17", new MapAttribute(17, "DVI4", 22050));
			_IanaMapAttributes.AddOrUpdate("18", new MapAttribute(18, "G729", 8000));
			_IanaMapAttributes.AddOrUpdate("25", new MapAttribute(25, "CelB", 90000));
			_IanaMapAttributes.AddOrUpdate("26", new MapAttribute(26, "JPEG", 90000));
			_IanaMapAttributes.AddOrUpdate("28", new MapAttribute(28, "nv", 90000));
			_IanaMapAttributes.AddOrUpdate("31", new MapAttribute(31, "H261", 90000));
			_IanaMapAttributes.AddOrUpdate("32", new MapAttribute(32, "MPV", 90000));
			_IanaMapAttributes.AddOrUpdate("33", new MapAttribute(33, "MP2T", 90000));
			_IanaMapAttributes.AddOrUpdate("34", new MapAttribute(34, "H263", 90000));
		}

		/// <summary>
		/// Gets the IANA-specified defaults for a map attribute given a payload type.
		/// </summary>
		/// <param name="payloadType">The payload type.</param>
		/// <returns>Map attribute or null.</returns>
		public static MapAttribute GetIanaMapAttribute(int payloadType)
        {
			MapAttribute att = null;
			// Returns null for any payload type not in the static table, including dynamic types.
			// The shared instance is returned, so callers that mutate it affect every later
			// lookup.
			_IanaMapAttributes.TryGetValue(payloadType.ToString(), out att);
			return att;
        }

		/// <summary>
		/// Gets the related RTCP feedback attribute.
		/// </summary>
		/// <param name="type">The type (see <see cref="FeedbackAttributeType"/>).</param>
		/// <param name="subType">The subtype (see <see cref="FeedbackAttributeSubType"/>).</param>
		/// <returns>Feedback attribute.</returns>
		public FeedbackAttribute GetRelatedRtcpFeedbackAttribute(string type, string subType)
        {
            foreach (FeedbackAttribute attribute in RelatedRtcpFeedbackAttributes)
            {
                // Plain string equality, so a null argument only matches a null Type or SubType.
                // An empty string does not match.
                if (attribute != null && attribute.Type == type && attribute.SubType == subType)
                {
                    return attribute;
                }
            }
            return null;
        }

		/// <summary>
		/// Gets the related RTCP feedback attribute.
		/// </summary>
		/// <param name="payloadType">The payload type.</param>
		/// <param name="type">The type (see <see cref="FeedbackAttributeType"/>).</param>
		/// <param name="subType">The subtype (see <see cref="FeedbackAttributeSubType"/>).</param>
		/// <returns>Feedback attribute.</returns>
		public FeedbackAttribute GetRelatedRtcpFeedbackAttribute(int payloadType, string type, string subType)
        {
            foreach (FeedbackAttribute attribute in RelatedRtcpFeedbackAttributes)
            {
                // Returns the first match in dictionary enumeration order.
                if (attribute != null && attribute.Type == type && attribute.SubType == subType &&
                    attribute.PayloadType == payloadType)
                {
                    return attribute;
                }
            }
            return null;
        }

		/// <summary>
		/// Gets the NACK related RTCP feedback attribute.
		/// </summary>
		/// <returns>Feedback attribute.</returns>
		public FeedbackAttribute GetRelatedNackFeedbackAttribute()
        {
            // Passes null as the subtype, which matches only generic NACK, not NACK with a
            // subtype.
            return GetRelatedRtcpFeedbackAttribute(FeedbackAttributeType.Nack, null);
        }

		/// <summary>
		/// Gets the NACK/PLI related RTCP feedback attribute.
		/// </summary>
		/// <returns>Feedback attribute.</returns>
		public FeedbackAttribute GetRelatedNackPliFeedbackAttribute()
        {
            return GetRelatedRtcpFeedbackAttribute(FeedbackAttributeType.Nack, FeedbackAttributeSubType.Pli);
        }

		/// <summary>
		/// Gets the NACK/SLI related RTCP feedback attribute.
		/// </summary>
		/// <returns>Feedback attribute.</returns>
		public FeedbackAttribute GetRelatedNackSliFeedbackAttribute()
        {
            return GetRelatedRtcpFeedbackAttribute(FeedbackAttributeType.Nack, FeedbackAttributeSubType.Sli);
        }

		/// <summary>
		/// Gets the NACK/RPSI related RTCP feedback attribute.
		/// </summary>
		/// <returns>Feedback attribute.</returns>
		public FeedbackAttribute GetRelatedNackRpsiFeedbackAttribute()
        {
            return GetRelatedRtcpFeedbackAttribute(FeedbackAttributeType.Nack, FeedbackAttributeSubType.Rpsi);
        }

		/// <summary>
		/// Gets the CCM/FIR related RTCP feedback attribute.
		/// </summary>
		/// <returns>Feedback attribute.</returns>
		public FeedbackAttribute GetRelatedCcmFirFeedbackAttribute()
        {
            return GetRelatedRtcpFeedbackAttribute(FeedbackAttributeType.Ccm, FeedbackAttributeSubType.Fir);
        }

		/// <summary>
		/// Gets the CCM/LRR related RTCP feedback attribute.
		/// </summary>
		/// <returns>Feedback attribute.</returns>
		public FeedbackAttribute GetRelatedCcmLrrFeedbackAttribute()
        {
            return GetRelatedRtcpFeedbackAttribute(FeedbackAttributeType.Ccm, FeedbackAttributeSubType.Lrr);
        }

		/// <summary>
		/// Gets the CCM/TMMBR related RTCP feedback attribute.
		/// </summary>
		/// <returns>Feedback attribute.</returns>
		public FeedbackAttribute GetRelatedCcmTmmbrFeedbackAttribute()
        {
            return GetRelatedRtcpFeedbackAttribute(FeedbackAttributeType.Ccm, FeedbackAttributeSubType.Tmmbr);
        }

		/// <summary>
		/// Gets the CCM/TMMBN related RTCP feedback attribute.
		/// </summary>
		/// <returns>Feedback attribute.</returns>
		public FeedbackAttribute GetRelatedCcmTmmbnFeedbackAttribute()
        {
            return GetRelatedRtcpFeedbackAttribute(FeedbackAttributeType.Ccm, FeedbackAttributeSubType.Tmmbn);
        }

		/// <summary>
		/// Gets the REMB related RTCP feedback attribute.
		/// </summary>
		/// <returns>Feedback attribute.</returns>
		public FeedbackAttribute GetRelatedRembFeedbackAttribute()
        {
            return GetRelatedRtcpFeedbackAttribute(FeedbackAttributeType.Remb, null);
        }

		/// <summary>
		/// Gets the related RTCP feedback attributes.
		/// </summary>
		public FeedbackAttribute[] RelatedRtcpFeedbackAttributes
        {
            get
            {
				// Builds a new array on each read.
				return _RelatedRtcpFeedbackAttributes.ToArray();
            }
        }

		/// <summary>
		/// Backed by a keyed collection, so duplicate feedback attributes with the same payload
		/// type, type and subtype are dropped silently.
		/// </summary>
		private FeedbackAttributeCollection _RelatedRtcpFeedbackAttributes = new FeedbackAttributeCollection();

		/// <summary>
		/// Resets the related RTCP feedback attributes with the specified RTCP feedback attributes.
		/// </summary>
		/// <param name="attributes">RTCP feedback attributes.</param>
		public void ResetRtcpFeedbackAttributes(FeedbackAttribute[] attributes)
        {
            // The old set is cleared before the new one is added, so a null array throws after the
            // clear and leaves the set empty.
            _RelatedRtcpFeedbackAttributes.Clear();
            foreach (FeedbackAttribute attribute in attributes)
            {
				// Add results are ignored, so duplicates inside the array are silently dropped.
				_RelatedRtcpFeedbackAttributes.AddAttribute(attribute);
            }
        }

		/// <summary>
		/// Adds a related RTCP feedback attribute.
		/// </summary>
		/// <param name="attribute">RTCP Feedback attribute.</param>
		public void AddRelatedRtcpFeedbackAttribute(FeedbackAttribute attribute)
        {
			// Returns nothing. A duplicate is ignored without any signal to the caller.
			_RelatedRtcpFeedbackAttributes.AddAttribute(attribute);
        }

		/// <summary>
		/// Removes a related RTCP feedback attribute.
		/// </summary>
		/// <param name="attribute">RTCP Feedback attribute.</param>
		public bool RemoveRelatedRtcpFeedbackAttribute(FeedbackAttribute attribute)
        {
			return _RelatedRtcpFeedbackAttributes.Remove(attribute);
        }

		/// <summary>
		/// The related format parameters attribute.
		/// </summary>
		public FormatParametersAttribute RelatedFormatParametersAttribute { get; set; }

		/// <summary>
		/// The payload type.
		/// </summary>
		public int PayloadType { get; set; }

		/// <summary>
		/// The format name.
		/// </summary>
		public string FormatName { get; private set; }

		/// <summary>
		/// The clock rate.
		/// </summary>
		public int ClockRate { get; private set; }

		/// <summary>
		/// The format parameters, if any.
		/// </summary>
		public string FormatParameters { get; private set; }

		private MapAttribute()
        {
            AttributeType = AttributeType.RtpMapAttribute;

			// declare multiplexing category
			MultiplexingCategory = AttributeCategory.IdenticalPerPT;
        }

		/// <summary>
		/// Creates a map attribute.
		/// </summary>
		/// <param name="payloadType">The payload type.</param>
		/// <param name="formatName">The format name.</param>
		/// <param name="clockRate">The clock rate.</param>
		public MapAttribute(int payloadType, string formatName, int clockRate)
			: this(payloadType, formatName, clockRate, null)
        {
        }

		/// <summary>
		/// Creates a map attribute.
		/// </summary>
		/// <param name="payloadType">The payload type.</param>
		/// <param name="formatName">The format name.</param>
		/// <param name="clockRate">The clock rate.</param>
		/// <param name="formatParameters">The format parameters.</param>
		public MapAttribute(int payloadType, string formatName, int clockRate, string formatParameters)
			: this()
        {
			// The format name must not be null. The clock rate and payload type are not
			// range-checked.
			if (formatName == null) { throw new Exception("formatName cannot be null."); }

			PayloadType = payloadType;
			FormatName = formatName;
			ClockRate = clockRate;
			FormatParameters = formatParameters;
		}

        /// <summary>
        /// Creates a map attribute from a value.
        /// </summary>
		/// <param name="value">The value.</param>
		/// <returns>Map attribute.</returns>
		public static MapAttribute FromAttributeValue(string value)
        {
            // payload type
            int spaceIndex = value.IndexOf(" ");
            // Expects "pt name/rate[/params]". Without a space or slash, Substring throws.
            int payloadType = ParseAssistant.ParseIntegerValue(value.Substring(0, spaceIndex));
            value = value.Substring(spaceIndex + 1);

            // format name
            int slashIndex = value.IndexOf("/");
            string formatName = value.Substring(0, slashIndex);
            value = value.Substring(slashIndex + 1);

            // clock rate and format parameters
            slashIndex = value.IndexOf("/");
            int clockRate = 0;
            string formatParameters = null;
            if (slashIndex == -1)
            {
                clockRate = ParseAssistant.ParseIntegerValue(value);
            }
            else
            {
                clockRate = ParseAssistant.ParseIntegerValue(value.Substring(0, slashIndex));
                // Everything after the second slash is kept as the format parameters, for example
                // "111 opus/48000/2" gives clock rate 48000 and parameters "2".
                formatParameters = value.Substring(slashIndex + 1);
            }

			return new MapAttribute()
			{
				PayloadType = payloadType,
				FormatName = formatName,
				ClockRate = clockRate,
				FormatParameters = formatParameters
			};
        }

		/// <summary>
		/// Gets the attribute value.
		/// </summary>
		/// <returns>Value.</returns>
		protected override string GetAttributeValue()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(PayloadType.ToString());
            builder.Append(" ");
            builder.Append(FormatName);
            builder.Append("/");
            builder.Append(ClockRate.ToString());
            // An empty format parameters value is omitted, so null and "" serialize the same way.
            if (!string.IsNullOrEmpty(FormatParameters))
            {
                builder.Append("/");
                builder.Append(FormatParameters);
            }
            return builder.ToString();
        }
    }
}
