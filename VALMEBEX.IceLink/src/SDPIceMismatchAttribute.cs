/*
 * Value-less SDP attribute: FromValue discards the text it is given and GetValue always returns
 * null.
 */
using System;

namespace VALMEBEX.IceLink {
	public class SDPIceMismatchAttribute : SDPAttribute {
        public SDPIceMismatchAttribute() {
        }

        public new static SDPIceMismatchAttribute FromValue(String value) {
            return new SDPIceMismatchAttribute();
        }

        internal override String GetValue() {
			return null;
		}
	}
}
