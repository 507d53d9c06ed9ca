namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Success arguments for an unsubscribe, with the channels involved and whether it was forced.
    /// </summary>
    public class UnsubscribeSuccessArgs : BaseSuccessArgs
    {
        #region Fields

        /// <summary>
        /// A flag indicating whether the unsubscribe was forced.
        /// </summary>
        internal bool _Forced;

        /// <summary>
        /// Channel and Channels are both derived from this array through the shared helpers.
        /// </summary>
        internal string[] _Channels;

        #endregion

        #region Properties

        /// <summary>
        /// The channel that the unsubscribe was requested for.
        /// </summary>
        public string Channel { get { return SharedGetChannel(_Channels); } }

        /// <summary>
        /// The channels that the unsubscribe was requested for.
        /// </summary>
        public string[] Channels { get { return SharedGetChannels(_Channels); } }

        /// <summary>
        /// The tag that identifies the subscription.
        /// </summary>
        public string Tag
        {
            get
            {
                // An absent tag becomes the empty string rather than null.
                return Serializer.DeserializeString(GetExtensionValueJson(TagExtensionName)) ?? string.Empty;
            }
        }

        /// <summary>
        /// A value indicating whether the unsubscribe was forced.
        /// </summary>
        public bool Forced { get { return _Forced; } }

        #endregion
    }
}
