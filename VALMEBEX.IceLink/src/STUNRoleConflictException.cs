/*
 * Exception for a STUN role conflict that carries both ICE role attributes, controlled and
 * controlling, so a handler can inspect the two values.
 */
using System;

namespace VALMEBEX.IceLink {
    public class STUNRoleConflictException : STUNException {
        /// <summary>
        /// Passes a null message to the base STUNException. Either attribute may also be null,
        /// since no checks are made.
        /// </summary>
        public STUNRoleConflictException(STUNIceControlledAttribute iceControlled, STUNIceControllingAttribute iceControlling)
            : this(null, iceControlled, iceControlling) {
        }

        public STUNRoleConflictException(String message, STUNIceControlledAttribute iceControlled, STUNIceControllingAttribute iceControlling)
            : base(message) {
            IceControlled = iceControlled;
            IceControlling = iceControlling;
        }

        public STUNIceControlledAttribute IceControlled {
            get;
            private set;
        }

        public STUNIceControllingAttribute IceControlling {
            get;
            private set;
        }
    }
}
