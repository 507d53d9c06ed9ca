namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Failure arguments for an unsubscribe; Channel and Channels are derived from the stored
    /// array.
    /// </summary>
    public class UnsubscribeFailureArgs : BaseFailureArgs
    {
        #region Fields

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
            // An absent tag becomes the empty string rather than null.
            get
            {
                return Serializer.DeserializeString(GetExtensionValueJson(TagExtensionName)) ?? string.Empty;
            }
        }

        #endregion
    }
}
