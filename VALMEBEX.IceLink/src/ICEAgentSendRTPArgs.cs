namespace VALMEBEX.IceLink {
    /// <summary>
    /// Arguments for link packets (internal).
    /// </summary>
    internal class ICEAgentSendRTPArgs : Dynamic {
        /// <summary>
        /// The media stream.
        /// </summary>
        /// <value>The media stream.</value>
        public ICEMediaStream MediaStream { get; internal set; }

        /// <summary>
        /// The media format.
        /// </summary>
        /// <value>The media format.</value>
        public ICEMediaFormat MediaFormat { get; internal set; }

        /// <summary>
        /// The packet.
        /// </summary>
        /// <value>The packet.</value>
        public RTPPacket Packet { get; internal set; }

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
