/*
 * Value-less SDP attribute: FromValue ignores its argument and GetValue always yields null.
 */
using System;

namespace VALMEBEX.IceLink {
	public class SDPInactiveAttribute : SDPAttribute {
		public SDPInactiveAttribute() {
		}

		public new static SDPInactiveAttribute FromValue(String value) {
			return new SDPInactiveAttribute();
		}

		internal override String GetValue() {
			return null;
		}
	}
}
