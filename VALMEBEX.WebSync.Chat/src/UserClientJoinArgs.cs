namespace VALMEBEX.WebSync.Chat {

    /// <summary>
    /// Provides details about which user joined the channel. This extends standard WebSync channel
    /// arguments to provide details about a chat user.
    /// </summary>
    public class UserClientJoinArgs : VALMEBEX.WebSync.Subscribers.ClientSubscribeArgs {

        /// <summary>
        /// The ID of the user.
        /// </summary>
        internal string _UserId;

        /// <summary>
        /// The nickname of the user.
        /// </summary>
        internal string _UserNickname;

        /// <summary>
        /// The ChatUser object derived from the information received.
        /// </summary>
        internal ChatUser _JoinedUser;

        /// <summary>
        /// Creates a new instance of a <see cref="VALMEBEX.WebSync.Chat.UserClientJoinArgs"/> object.
        /// </summary>
        /// <param name="channel">The name of the channel.</param>
        /// <param name="subscribedClient">The client that subscribed.</param>
        public UserClientJoinArgs(string channel, SubscribedClient subscribedClient) : base(channel, subscribedClient) {

        }

        #region PROPERTIES

        /// <summary>
        /// The ID of the user that has joined the channel.
        /// </summary>
        public string UserId {
            // The constructor leaves _UserId unset, so this returns null until code within the
            // assembly assigns the internal field. Handlers should allow for null.
            get {
                return _UserId;
            }
        }

        /// <summary>
        /// The nickname of the user that has joined the channel.
        /// </summary>
        public string UserNickname {
            get {
                return _UserNickname;
            }
        }

        /// <summary>
        /// The ChatUser object derived from the information received.
        /// </summary>
        public ChatUser JoinedUser {
            // _JoinedUser is stored separately from _UserId and _UserNickname, and nothing here
            // keeps them matching. Each may be set or null on its own.
            get {
                return _JoinedUser;
            }
        }
        #endregion
    }
}
