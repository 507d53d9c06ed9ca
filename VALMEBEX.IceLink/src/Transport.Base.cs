namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A datagram transport: sends buffers and raises OnReceive for the buffers that arrive
    /// (the ICE, DTLS and virtual transports derive from it).
    /// </summary>
    public abstract class Transport
    {
        /// <summary>
        /// Whether the transport is closed.
        /// </summary>
        public abstract bool IsClosed { get; }

        /// <summary>
        /// Raised for each buffer that arrives.
        /// </summary>
        public abstract event Action1<DataBuffer> OnReceive;

        /// <summary>
        /// Sends a buffer.
        /// </summary>
        public abstract void Send(DataBuffer buffer);
    }
}
