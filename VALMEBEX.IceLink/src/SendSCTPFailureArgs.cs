using System;

namespace VALMEBEX.IceLink {
    /// <summary>
    /// Arguments for SCTP send attempt failures.
    /// </summary>
    public class SendSCTPFailureArgs : BaseLinkArgs {
        /// <summary>
        /// The exception, if any.
        /// </summary>
        /// <value>The exception, if any.</value>
        public Exception Exception { get; internal set; }

        /// <summary>
        /// The stream.
        /// </summary>
        /// <value>The stream.</value>
		public Stream Stream { get; internal set; }

		/// <summary>
		/// The channel index.
		/// </summary>
		/// <value>The channel index.</value>
		public int ChannelIndex { get; internal set; }

		/// <summary>
		/// The message.
		/// </summary>
		/// <value>The message.</value>
		public SCTPMessage Message { get; internal set; }
    }
}
