namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The arguments to the <see cref="ICEAgent.OnReceiveSCTP"/> callback.
    /// </summary>
    internal class ICEAgentReceiveSCTPArgs : Dynamic
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ICEAgentReceiveSCTPArgs"/> class.
        /// </summary>
        public ICEAgentReceiveSCTPArgs() : base()
        {
        }

        /// <summary>
        /// Gets or sets the media stream.
        /// </summary>
        /// <value>
        /// The media stream.
        /// </value>
        public ICEMediaStream MediaStream
        {
            // The setters are internal, so only this library fills in these arguments.
            get;
            internal set;
        }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public SCTPMessage Message
        {
            get;
            internal set;
        }

        /// <summary>
        /// Gets or sets the index of the channel.
        /// </summary>
        /// <value>
        /// The index of the channel.
        /// </value>
        public int ChannelIndex
        {
            // ChannelIndex, StreamIndex and MediaIndex are separate indexes and must not be
            // swapped.
            get;
            internal set;
        }

        /// <summary>
        /// Gets or sets the index of the stream.
        /// </summary>
        /// <value>
        /// The index of the stream.
        /// </value>
        public int StreamIndex
        {
            get;
            internal set;
        }

        /// <summary>
        /// Gets or sets the index of the media.
        /// </summary>
        /// <value>
        /// The index of the media.
        /// </value>
        public int MediaIndex
        {
            get;
            internal set;
        }
    }
}
