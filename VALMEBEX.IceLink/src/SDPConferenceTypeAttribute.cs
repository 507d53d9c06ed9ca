using System;

namespace VALMEBEX.IceLink {
    /// <summary>
    /// A class that describes a conference type attribute.
    /// </summary>
    public class SDPConferenceTypeAttribute : SDPAttribute {
        /// <summary>
        /// Constructs a conference type attribute instance.
        /// </summary>
        /// <param name="conferenceType">
        /// The conference type (broadcast, meeting, moderated, test, H332).
        /// </param>
        public SDPConferenceTypeAttribute(String conferenceType) {
            // Null is rejected; any other string, including unknown types, is accepted.
            if (conferenceType == null) {
                throw new Exception("conferenceType cannot be null.");
            }

            ConferenceType = conferenceType;
        }

        /// <summary>
        /// Gets the conference type (broadcast, meeting, moderated, test, H332).
        /// </summary>
        /// <value>
        /// The conference type (broadcast, meeting, moderated, test, H332).
        /// </value>
        public String ConferenceType
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates an SDPConferenceTypeAttribute from an SDP value.
        /// </summary>
        /// <param name="value">
        /// An SDP value.
        /// </param>
        /// <returns>
        /// An SDPConferenceTypeAttribute instance.
        /// </returns>
	    public new static SDPConferenceTypeAttribute FromValue(String value) {
            // Null input throws through the constructor check.
            return new SDPConferenceTypeAttribute(value);
        }

        /// <summary>
        /// Internal method that returns a serialized value.
        /// </summary>
        /// <returns>
        /// The serialized value.
        /// </returns>
        internal override String GetValue() {
            return ConferenceType;
        }
	}
}
