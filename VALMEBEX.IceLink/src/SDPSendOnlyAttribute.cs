/*
 * Value-less SDP attribute: FromValue ignores its argument and GetValue always returns null.
 */
using System;

namespace VALMEBEX.IceLink {
	public class SDPSendOnlyAttribute : SDPAttribute {
		public SDPSendOnlyAttribute() {
		}

		public new static SDPSendOnlyAttribute FromValue(String value) {
			return new SDPSendOnlyAttribute();
		}

		internal override String GetValue() {
			return null;
		}
	}
}
