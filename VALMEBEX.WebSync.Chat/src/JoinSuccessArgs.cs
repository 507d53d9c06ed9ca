namespace VALMEBEX.WebSync.Chat
{
    /// <summary>
    /// Defines the arguments passed through a call to the <see cref="IChatClient.Join(JoinArgs)"/> method's onSuccess method.
    /// </summary>
    public class JoinSuccessArgs : BaseSuccessArgs
    {
        /// <summary>
        /// Filled in by the client before the callback is raised; handlers see read-only values.
        /// </summary>
        internal string[] _Channels;
        internal string _UserId;
        internal string _UserNickname;
        internal ChatUser[] _Users;
        internal bool _IsRejoin;

        /// <summary>
        /// Initializes a new instance of the <see cref="VALMEBEX.WebSync.Chat.JoinSuccessArgs"/> class.
        /// </summary>
        public JoinSuccessArgs()
        {
        }

        /// <summary>
        /// Gets the channel that this event belongs to.
        /// </summary>
        /// <value>The channel.</value>
        public string Channel
        {
            get { return SharedGetChannel(_Channels); }
        }

        /// <summary>
        /// Gets the channels.
        /// </summary>
        /// <value>The channels.</value>
        public string[] Channels
        {
            get { return SharedGetChannels(_Channels); }
        }

        /// <summary>
        /// Gets the tag.
        /// </summary>
        /// <value>The tag.</value>
        public string Tag
        {
            // Read from the "fm.tag" extension carried with the result; missing or null gives an
            // empty string.
            get { return Serializer.DeserializeString(GetExtensionValueJson("fm.tag")) ?? string.Empty; }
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
        /// Gets the users in the channel.
        /// </summary>
        /// <value>The users.</value>
        public ChatUser[] Users
        {
            get { return _Users; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is a rejoin.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is a rejoin; otherwise, <c>false</c>.
        /// </value>
        public bool IsRejoin
        {
            get { return _IsRejoin; }
        }
    }
}
