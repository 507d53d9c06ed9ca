/*
 * Value-less SDP attribute: FromValue ignores the given text, and GetValue always returns null.
 */
using System;

namespace VALMEBEX.IceLink {
	public class SDPReceiveOnlyAttribute : SDPAttribute {
		public SDPReceiveOnlyAttribute() {
		}

		public new static SDPReceiveOnlyAttribute FromValue(String value) {
			return new SDPReceiveOnlyAttribute();
		}

		internal override String GetValue() {
			return null;
		}
	}
}
