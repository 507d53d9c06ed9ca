/*
 * STUN attribute with an empty body: FromValueBytes ignores its input, GetValueBytes returns a
 * zero-length array, and ToString prints USE-CANDIDATE.
 */
using System;

namespace VALMEBEX.IceLink {
	public class STUNUseCandidateAttribute : STUNAttribute {
		public STUNUseCandidateAttribute() {
		}

        public static new STUNUseCandidateAttribute FromValueBytes(Byte[] valueBytes) {
            return new STUNUseCandidateAttribute();
        }

        internal override Byte[] GetValueBytes() {
            return new Byte[] { };
        }

        public override string ToString() {
            return String.Format("USE-CANDIDATE");
		}
	}
}
