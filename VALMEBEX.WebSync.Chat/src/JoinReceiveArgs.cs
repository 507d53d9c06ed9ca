namespace VALMEBEX.WebSync.Chat
{
    /// <summary>
    /// Defines the arguments passed when a callback has been issued by a chat channel subscription.
    /// </summary>
    public class JoinReceiveArgs : SubscribeReceiveArgs
    {
        /// <summary>
        /// Chat identity fields added on top of the base subscribe receive data; the client sets
        /// them internally after construction.
        /// </summary>
        internal string _UserId;
        internal string _UserNickname;
        internal ChatUser _PublishingUser;

        /// <summary>
        /// Initializes a new instance of the <see cref="VALMEBEX.WebSync.Chat.JoinReceiveArgs"/> class.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <param name="dataJson">The data in JSON format.</param>
        /// <param name="dataBytes">The data in bytes.</param>
        /// <param name="connectionType">The connection type.</param>
        /// <param name="reconnectAfter">The reconnect after value.</param>
        public JoinReceiveArgs(string channel, string dataJson, byte[] dataBytes, ConnectionType connectionType, int reconnectAfter)
            : base(channel, dataJson, dataBytes, connectionType, reconnectAfter)
        {
        }

        /// <summary>
        /// Gets the user id.
        /// </summary>
        /// <value>The user id.</value>
        public string UserId
        {
            get { return _UserId; }
        }

        /// <summary>
        /// Gets the user nickname.
        /// </summary>
        /// <value>The user nickname.</value>
        public string UserNickname
        {
            get { return _UserNickname; }
        }

        /// <summary>
        /// Gets the publishing user.
        /// </summary>
        /// <value>The publishing user.</value>
        public ChatUser PublishingUser
        {
            get { return _PublishingUser; }
        }
    }
}
