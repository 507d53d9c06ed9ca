namespace VALMEBEX.WebSync.Chat
{
    /// <summary>
    /// Defines the arguments passed through a call to the <see cref="IChatClient.Join(JoinArgs)"/> method.
    /// </summary>
    public class JoinArgs : BaseInputArgs
    {
        /// <summary>
        /// Backing store shared by Channel and Channels; both properties read and write this one
        /// array through the base helpers.
        /// </summary>
        internal string[] _Channels;

        /// <summary>
        /// Initializes a new instance of the <see cref="VALMEBEX.WebSync.Chat.JoinArgs"/> class.
        /// </summary>
        /// <param name="channel">The channel.</param>
        public JoinArgs(string channel)
        {
            Channel = channel;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VALMEBEX.WebSync.Chat.JoinArgs"/> class.
        /// </summary>
        /// <param name="channels">The channels.</param>
        public JoinArgs(string[] channels)
        {
            Channels = channels;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VALMEBEX.WebSync.Chat.JoinArgs"/> class.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <param name="tag">The tag.</param>
        public JoinArgs(string channel, string tag)
        {
            Channel = channel;
            Tag = tag;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VALMEBEX.WebSync.Chat.JoinArgs"/> class.
        /// </summary>
        /// <param name="channels">The channels.</param>
        /// <param name="tag">The tag.</param>
        public JoinArgs(string[] channels, string tag)
        {
            Channels = channels;
            Tag = tag;
        }

        #region Events

        /// <summary>
        /// Called when at least one channel joins successfully or fails to join.
        /// </summary>
        public SingleAction<JoinCompleteArgs> OnComplete { get; set; }

        /// <summary>
        /// Called when at least one channel fails to join.
        /// </summary>
        public SingleAction<JoinFailureArgs> OnFailure { get; set; }

        /// <summary>
        /// Called when at least one channel joins successfully.
        /// </summary>
        public SingleAction<JoinSuccessArgs> OnSuccess { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the channel.
        /// </summary>
        /// <value>The channel.</value>
        public string Channel
        {
            // Channel and Channels are two views over the same array; setting one replaces what
            // the other returns.
            get { return SharedGetChannel(_Channels); }
            set { _Channels = SharedSetChannel(value); }
        }

        /// <summary>
        /// Gets or sets the channels.
        /// </summary>
        /// <value>The channels.</value>
        public string[] Channels
        {
            get { return SharedGetChannels(_Channels); }
            set { _Channels = SharedSetChannels(value); }
        }

        /// <summary>
        /// Gets or sets the tag.
        /// </summary>
        /// <value>The tag.</value>
        public string Tag
        {
            // The tag travels as a JSON string in the "fm.tag" extension, so it is sent with the
            // request rather than held in a field. A missing or null value reads back as an empty
            // string.
            get { return Serializer.DeserializeString(GetExtensionValueJson("fm.tag")) ?? string.Empty; }
            // Null is stored as an empty string, so reading Tag after setting null gives "" rather
            // than null.
            set { SetExtensionValueJson("fm.tag", Serializer.SerializeString(value ?? string.Empty), false); }
        }

        /// <summary>
        /// Gets or sets the user id.
        /// </summary>
        /// <value>The user id.</value>
        public string UserId { get; set; }

        /// <summary>
        /// Gets or sets the user nickname.
        /// </summary>
        /// <value>The user nickname.</value>
        public string UserNickname { get; set; }

        /// <summary>
        /// Called when a user joins any of the channels.
        /// </summary>
        public SingleAction<UserJoinArgs> OnUserJoin { get; set; }

        /// <summary>
        /// Called when a user leaves any of the channels.
        /// </summary>
        public SingleAction<UserLeaveArgs> OnUserLeave { get; set; }

        /// <summary>
        /// Called when a user joins any of the channels with another client.
        /// </summary>
        public SingleAction<UserClientJoinArgs> OnUserClientJoin { get; set; }

        /// <summary>
        /// Called when a user leaves any of the channels with another client.
        /// </summary>
        public SingleAction<UserClientLeaveArgs> OnUserClientLeave { get; set; }

        /// <summary>
        /// Called when a publish is received on any of the channels.
        /// </summary>
        public SingleAction<JoinReceiveArgs> OnReceive { get; set; }

        #endregion

        #region Internal Properties

        /// <summary>
        /// Internal only; the client sets it when it repeats a join, and it ends up in IsRejoin on
        /// the complete, success and failure args.
        /// </summary>
        internal bool Rejoin { get; set; }

        #endregion
    }
}
