namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An object that represents a fully reassembled message on the SCTP Data Channel.
    /// </summary>
    public class SCTPMessage
    {
        /// <summary>
        /// Creates a new SCTP message.
        /// </summary>
        /// <param name="payload">The payload.</param>
        public SCTPMessage(byte[] payload)
        {
            Payload = payload;
        }

        /// <summary>
        /// The payload.
        /// </summary>
        public byte[] Payload { get; set; }

        /// <summary>
        /// The payload type.
        /// </summary>
        public long PayloadType { get; set; }

        /// <summary>
        /// Whether message is unordered.
        /// </summary>
        public bool Unordered { get; set; }
    }
}
