namespace VALMEBEX.IceLink.WebRTC {
    /// <summary>
    /// A RED block.
    /// </summary>
    public class RedBlock {
        /// <summary>
        /// Gets or sets the payload type.
        /// </summary>
        public byte PayloadType { get; private set; }
        /// <summary>
        /// Gets or sets the timestamp offset.
        /// </summary>
        public short TimestampOffset { get; private set; }
        /// <summary>
        /// Gets or sets the payload.
        /// </summary>
        public byte[] Payload { get; private set; }
        /// <summary>
        /// Initializes a new instance of the RedBlock class.
        /// </summary>
        public RedBlock(byte payloadType, short timestampOffset, byte[] payload) {
            // The payload array is stored as given, so later changes by the caller show through.
            PayloadType = payloadType;
            TimestampOffset = timestampOffset;
            Payload = payload;
        }
    }
}
