/*
 * Value-less SDP attribute: FromValue discards the given text and GetValue always returns null.
 */
using System;

namespace VALMEBEX.IceLink {
	public class SDPSendReceiveAttribute : SDPAttribute {
		public SDPSendReceiveAttribute() {
		}

		public new static SDPSendReceiveAttribute FromValue(String value) {
			return new SDPSendReceiveAttribute();
		}

		internal override String GetValue() {
			return null;
		}
	}
}
