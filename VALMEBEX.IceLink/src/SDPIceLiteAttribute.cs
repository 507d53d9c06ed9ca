/*
 * Value-less SDP attribute: FromValue ignores its input and GetValue always returns null.
 */
using System;

namespace VALMEBEX.IceLink {
	public class SDPIceLiteAttribute : SDPAttribute {
		public SDPIceLiteAttribute() {
		}

		public new static SDPIceLiteAttribute FromValue(String value) {
			return new SDPIceLiteAttribute();
		}

		internal override String GetValue() {
			return null;
		}
	}
}
