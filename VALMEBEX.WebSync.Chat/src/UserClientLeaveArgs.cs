namespace VALMEBEX.WebSync.Chat {

    /// <summary>
    /// Provides details about which user left the channel. This extends standard WebSync unsubscribe
    /// arguments to provide details about a chat user.
    /// </summary>
    public class UserClientLeaveArgs : VALMEBEX.WebSync.Subscribers.ClientUnsubscribeArgs {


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
        internal ChatUser _LeftUser;

        /// <summary>
        /// Creates a new instance of a <see cref="VALMEBEX.WebSync.Chat.UserClientLeaveArgs"/> object.
        /// </summary>
        /// <param name="channel">The name of the channel.</param>
        /// <param name="unsubscribedClient">The client that unsubscribed.</param>
        public UserClientLeaveArgs(string channel, SubscribedClient unsubscribedClient) : base(channel, unsubscribedClient) { }

        #region PROPERTIES

        /// <summary>
        /// The ID of the user that has left the channel.
        /// </summary>
        public string UserId {
            // The constructor never assigns _UserId, so this reads null until code within the
            // assembly sets the internal field. Handlers should allow for null.
            get {
                return _UserId;
            }
        }

        /// <summary>
        /// The nickname of the user that has left the channel.
        /// </summary>
        public string UserNickname {
            get {
                return _UserNickname;
            }
        }

        /// <summary>
        /// The ChatUser object derived from the information received.
        /// </summary>
        public ChatUser LeftUser {
            // _LeftUser is held apart from _UserId and _UserNickname, and nothing here ties them
            // together. Any of the three may be null while the others are set.
            get {
                return _LeftUser;
            }
        }
        #endregion
    }
}
