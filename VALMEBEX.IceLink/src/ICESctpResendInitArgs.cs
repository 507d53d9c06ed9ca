namespace VALMEBEX.IceLink {
	/// <summary>
	/// Arguments for SCTP resend attempts (internal).
	/// </summary>
	internal class ICESctpResendInitArgs {
        /// <summary>
        /// Creates a new arguments object.
        /// </summary>
        /// <param name="packet">The SCTP packet.</param>
        /// <param name="state">The state.</param>
		public ICESctpResendInitArgs(SCTPPacket packet, int state) {
            // Both values are set once here and are read-only afterwards, so a resend attempt
            // always carries the packet and state it was created with.
            Packet = packet;
            State = state;
        }

        /// <summary>
        /// The SCTP packet.
        /// </summary>
        /// <value>The SCTP packet.</value>
        public SCTPPacket Packet { get; private set; }

        /// <summary>
        /// The state.
        /// </summary>
        /// <value>The state.</value>
        public int State { get; private set; }
	}
}
