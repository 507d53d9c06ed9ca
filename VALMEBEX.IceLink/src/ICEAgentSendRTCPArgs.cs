namespace VALMEBEX.IceLink {
	/// <summary>
	/// Arguments for link packets (internal).
	/// </summary>
	internal class ICEAgentSendRTCPArgs : Dynamic {
		/// <summary>
		/// The media stream.
		/// </summary>
		/// <value>The media stream.</value>
		public ICEMediaStream MediaStream { get; internal set; }

		/// <summary>
		/// The packets.
		/// </summary>
		/// <value>The packets.</value>
		public RTCPPacket[] Packets { get; internal set; }

        /// <summary>
        /// The stream index.
        /// </summary>
        /// <value>The stream index.</value>
        public int StreamIndex { get; internal set; }

        /// <summary>
        /// The media index.
        /// </summary>
        /// <value>The media index.</value>
        public int MediaIndex { get; internal set; }
    }
}
