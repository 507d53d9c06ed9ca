namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The arguments to sending an SCTP message to an ICE peer.
    /// </summary>
    internal class ICEPeerSCTPMessageArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ICEPeerSCTPMessageArgs"/> class.
        /// </summary>
        public ICEPeerSCTPMessageArgs()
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
            // Unlike the receive arguments, every property here is publicly settable, so the
            // sender fills them in.
            get;
            set;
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
            set;
        }

        /// <summary>
        /// Gets or sets the index of the channel.
        /// </summary>
        /// <value>
        /// The index of the channel.
        /// </value>
        public int ChannelIndex
        {
            // Chooses which channel of the media stream carries the message.
            get;
            set;
        }
    }
}
