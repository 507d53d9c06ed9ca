namespace VALMEBEX.WebSync.Chat
{
    /// <summary>
    /// Defines the arguments passed through a call to the <see cref="IChatClient.Leave(LeaveArgs)"/> method.
    /// </summary>
    public class LeaveArgs : BaseInputArgs
    {
        /// <summary>
        /// Same shared storage as in JoinArgs: Channel and Channels both map onto this one array.
        /// </summary>
        internal string[] _Channels;

        /// <summary>
        /// Initializes a new instance of the <see cref="VALMEBEX.WebSync.Chat.LeaveArgs"/> class.
        /// </summary>
        /// <param name="channel">The channel.</param>
        public LeaveArgs(string channel)
        {
            Channel = channel;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VALMEBEX.WebSync.Chat.LeaveArgs"/> class.
        /// </summary>
        /// <param name="channels">The channels.</param>
        public LeaveArgs(string[] channels)
        {
            Channels = channels;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VALMEBEX.WebSync.Chat.LeaveArgs"/> class.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <param name="tag">The tag.</param>
        public LeaveArgs(string channel, string tag)
        {
            Channel = channel;
            Tag = tag;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VALMEBEX.WebSync.Chat.LeaveArgs"/> class.
        /// </summary>
        /// <param name="channels">The channels.</param>
        /// <param name="tag">The tag.</param>
        public LeaveArgs(string[] channels, string tag)
        {
            Channels = channels;
            Tag = tag;
        }

        #region Events

        /// <summary>
        /// Called when at least one channel leaves successfully or fails to leave.
        /// </summary>
        public SingleAction<LeaveCompleteArgs> OnComplete { get; set; }

        /// <summary>
        /// Called when at least one channel fails to leave.
        /// </summary>
        public SingleAction<LeaveFailureArgs> OnFailure { get; set; }

        /// <summary>
        /// Called when at least one channel leaves successfully.
        /// </summary>
        public SingleAction<LeaveSuccessArgs> OnSuccess { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the channel.
        /// </summary>
        /// <value>The channel.</value>
        public string Channel
        {
            // Single-channel view of the shared array; setting it replaces any list set through
            // Channels.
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
            // Reads "fm.tag" from the extensions; a missing or null value comes back as an empty
            // string, never null.
            get { return Serializer.DeserializeString(GetExtensionValueJson("fm.tag")) ?? string.Empty; }
            // Null is stored as an empty string, so the tag is always present in the extension
            // once set.
            set { SetExtensionValueJson("fm.tag", Serializer.SerializeString(value ?? string.Empty), false); }
        }

        #endregion
    }
}
