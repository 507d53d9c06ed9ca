namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Success arguments for a subscribe; Channel and Channels are derived from the stored array.
    /// </summary>
    public class SubscribeSuccessArgs : BaseSuccessArgs
    {
        #region Fields

        internal string[] _Channels;

        #endregion

        #region Properties

        /// <summary>
        /// The channel that the subscription was requested for.
        /// </summary>
        public string Channel { get { return SharedGetChannel(_Channels); } }

        /// <summary>
        /// The channels that the subscription was requested for.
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
        /// A flag indicating whether this was a resubscribe as a result of a refresh or reconnect.
        /// </summary>
        public bool IsResubscribe { get; internal set; }

        #endregion
    }
}
