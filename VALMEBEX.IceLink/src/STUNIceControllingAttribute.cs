/*
 * Carries a 64-bit value for the ICE-CONTROLLING STUN attribute, read from and written to bytes in
 * network order.
 */
using System;

namespace VALMEBEX.IceLink {
	public class STUNIceControllingAttribute : STUNAttribute {
        private STUNIceControllingAttribute() {
        }

		public STUNIceControllingAttribute(Int64 value) {
            Value = value;
		}

		public Int64 Value {
			get;
            set;
		}

        /// <summary>
        /// Decodes the value starting at offset 0 of the array. The object initializer relies on
        /// the private constructor, so the public one is skipped.
        /// </summary>
        public static STUNIceControllingAttribute FromValueBytes(Byte[] valueBytes) {
            return new STUNIceControllingAttribute {
	            Value = BitAssistant.ToLongNetwork(valueBytes, 0)
            };
        }

        internal override Byte[] GetValueBytes() {
            return BitAssistant.GetLongBytesNetwork(Value);
        }

        public override String ToString() { 
			return String.Format("ICE-CONTROLLING {0}", Value.ToString());
		}
	}
}
