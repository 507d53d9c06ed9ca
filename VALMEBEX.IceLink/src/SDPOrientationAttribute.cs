using System;

namespace VALMEBEX.IceLink {
    /// <summary>
    /// A class that describes a SDPOrientationAttribute.
    /// </summary>
    public class SDPOrientationAttribute : SDPAttribute {
        /// <summary>
        /// Constructs an orientation attribute instance.
        /// </summary>
        /// <param name="orientation">
        /// The orientation (portrait, landscape, seascape).
        /// </param>
        public SDPOrientationAttribute(String orientation) {
            // Unlike the sibling attributes, null is not rejected, and any string is accepted, not
            // only the three tokens.
            Orientation = orientation;
        }

        /// <summary>
        /// Gets the orientation (portrait, landscape, seascape).
        /// </summary>
        /// <value>
        /// The orientation (portrait, landscape, seascape).
        /// </value>
        public String Orientation
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates an SDPOrientationAttribute from an SDP value.
        /// </summary>
        /// <param name="value">
        /// An SDP value.
        /// </param>
        /// <returns>
        /// An SDPOrientationAttribute instance.
        /// </returns>
        public new static SDPOrientationAttribute FromValue(String value) {
            // Parsing stores the value unchanged without checking it against known orientations.
            return new SDPOrientationAttribute(value);
        }

        /// <summary>
        /// Internal method that returns a serialized value.
        /// </summary>
        /// <returns>
        /// The serialized value.
        /// </returns>
        internal override String GetValue() {
            return Orientation;
        }
	}
}
