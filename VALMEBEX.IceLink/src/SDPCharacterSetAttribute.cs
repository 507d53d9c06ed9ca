using System;

namespace VALMEBEX.IceLink {
    /// <summary>
    /// A class that describes a character set attribute.
    /// </summary>
    public class SDPCharacterSetAttribute : SDPAttribute {
        /// <summary>
        /// Constructs a character set attribute instance.
        /// </summary>
        /// <param name="characterSet">
        /// The character set.
        /// </param>
        public SDPCharacterSetAttribute(String characterSet) {
            // Null is rejected; the name itself is not validated.
            if (characterSet == null) {
                throw new Exception("characterSet cannot be null.");
            }

            CharacterSet = characterSet;
        }

        /// <summary>
        /// Gets the character set.
        /// </summary>
        /// <value>
        /// The character set.
        /// </value>
        public String CharacterSet
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates an SDPCharacterSetAttribute from an SDP value.
        /// </summary>
        /// <param name="value">
        /// An SDP value.
        /// </param>
        /// <returns>
        /// An SDPCharacterSetAttribute instance.
        /// </returns>
        public new static SDPCharacterSetAttribute FromValue(String value) {
            // Null input throws through the constructor check.
            return new SDPCharacterSetAttribute(value);
        }

        /// <summary>
        /// Internal method that returns a serialized value.
        /// </summary>
        /// <returns>
        /// The serialized value.
        /// </returns>
        internal override String GetValue() {
            return CharacterSet;
        }
	}
}
