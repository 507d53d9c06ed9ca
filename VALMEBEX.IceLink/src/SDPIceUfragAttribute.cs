/*
 * Holds an ICE username fragment of 4 to 256 characters, either supplied or generated, and serves
 * it as the SDP attribute value.
 */
using System;

namespace VALMEBEX.IceLink {
	public class SDPIceUfragAttribute : SDPAttribute {
        public SDPIceUfragAttribute()
            : this(GenerateUfrag()) {
        }

        public SDPIceUfragAttribute(String ufrag) {
            if (ufrag.Length < 4 || ufrag.Length > 256) {
                throw new Exception("ufrag must be at least 4 characters long up to 256 characters.");
            }

            Ufrag = ufrag;
        }

        public String Ufrag {
            get;
            private set;
        }

        public new static SDPIceUfragAttribute FromValue(String value) {
            return new SDPIceUfragAttribute(value);
        }

        internal override String GetValue() {
            return Ufrag;
        }

        /// <summary>
        /// Takes a new GUID's 32 hex digits with the hyphens removed and keeps the first 8, which
        /// satisfies the 4-character minimum.
        /// </summary>
        public static String GenerateUfrag() {
            String guid = Guid.NewGuid().ToString();
            return guid.Replace("-", String.Empty).Substring(0, 8);
        }
	}
}
