using System;

namespace VALMEBEX.IceLink {
    /// <summary>
    /// A class that describes a frame rate attribute.
    /// </summary>
    public class SDPFrameRateAttribute : SDPAttribute {
        /// <summary>
        /// Constructs a frame rate attribute instance.
        /// </summary>
        /// <param name="frameRate">
        /// The frame rate.
        /// </param>
        public SDPFrameRateAttribute(String frameRate) {
            // Kept as a string, so a value like "29.97" round-trips exactly without numeric
            // parsing.
            if (frameRate == null) {
                throw new Exception("frameRate cannot be null.");
            }

            FrameRate = frameRate;
        }

        /// <summary>
        /// Gets the frame rate.
        /// </summary>
        /// <value>
        /// The frame rate.
        /// </value>
        public String FrameRate
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates an SDPFrameRateAttribute from an SDP value.
        /// </summary>
        /// <param name="value">
        /// An SDP value.
        /// </param>
        /// <returns>
        /// An SDPFrameRateAttribute instance.
        /// </returns>
	    public new static SDPFrameRateAttribute FromValue(String value) {
            // Null input throws through the constructor check.
            return new SDPFrameRateAttribute(value);
        }

        /// <summary>
        /// Internal method that returns a serialized value.
        /// </summary>
        /// <returns>
        /// The serialized value.
        /// </returns>
        internal override String GetValue() {
            return FrameRate;
        }
	}
}
