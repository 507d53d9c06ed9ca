namespace VALMEBEX.WebSync.Chat
{
    /// <summary>
    /// Defines the arguments passed through a call to the <see cref="IChatClient.Leave(LeaveArgs)"/> method's onFailure method.
    /// </summary>
    public class LeaveFailureArgs : BaseFailureArgs
    {
        /// <summary>
        /// Filled in by the client before the failure callback; no setters are exposed.
        /// </summary>
        internal string[] _Channels;
        internal string _UserId;
        internal string _UserNickname;

        /// <summary>
        /// Initializes a new instance of the <see cref="VALMEBEX.WebSync.Chat.LeaveFailureArgs"/> class.
        /// </summary>
        public LeaveFailureArgs()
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
            // Read from the "fm.tag" extension on these args; missing or null gives an empty
            // string.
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
    }
}
