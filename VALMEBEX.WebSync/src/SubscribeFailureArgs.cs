namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Failure arguments for a subscribe; Channel and Channels are both derived from the stored
    /// array.
    /// </summary>
    public class SubscribeFailureArgs : BaseFailureArgs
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
            // An absent tag becomes the empty string rather than null, unlike the publish and
            // service tags.
            get
            {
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
