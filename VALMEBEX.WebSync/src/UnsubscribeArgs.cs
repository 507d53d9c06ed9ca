using System.Linq;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Represents an unsubscribe operation on a channel.
    /// </summary>
    public class UnsubscribeArgs : BaseInputArgs
    {
        #region Constructors

        /// <summary>
        /// Creates new settings.
        /// </summary>
        /// <param name="channel">Channel to unsubscribe from.</param>
        public UnsubscribeArgs(string channel)
        {
            this.Channel = channel;
        }

        /// <summary>
        /// Creates new settings.
        /// </summary>
        /// <param name="channels">Channels to unsubscribe from.</param>
        public UnsubscribeArgs(string[] channels)
        {
            // The array goes through SharedSetChannels before it is stored.
            this.Channels = channels;
        }

        /// <summary>
        /// Creates new settings.
        /// </summary>
        /// <param name="channel">Channel to unsubscribe from.</param>
        /// <param name="tag">Custom tag.</param>
        public UnsubscribeArgs(string channel, string tag)
        {
            this.Channel = channel;
            this.Tag = tag;
        }

        /// <summary>
        /// Creates new settings.
        /// </summary>
        /// <param name="channels">Channels to unsubscribe from.</param>
        /// <param name="tag">Custom tag.</param>
        public UnsubscribeArgs(string[] channels, string tag)
        {
            this.Channels = channels;
            this.Tag = tag;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Channel and Channels share this one backing array, so assigning either one overwrites
        /// the other.
        /// </summary>
        internal string[] _Channels;

        /// <summary>
        /// Channel to unsubscribe from.
        /// </summary>
        public string Channel
        {
            // The Channel and Channels getters go through the same shared helpers as
            // SubscribeArgs, so both operations store channels the same way.
            get { return Extensible.SharedGetChannel(this._Channels); }
            set { this._Channels = Extensible.SharedSetChannel(value); }
        }

        /// <summary>
        /// Channels to unsubscribe from.
        /// </summary>
        public string[] Channels
        {
            get { return Extensible.SharedGetChannels(this._Channels); }
            set { this._Channels = Extensible.SharedSetChannels(value); }
        }

        /// <summary>
        /// Tag to use to identify connection series.
        /// </summary>
        /// <remarks>
        /// Tags shouldn't contain white space or CRLF.
        /// </remarks>
        public string Tag
        {
            // The tag is kept as a JSON string extension. A missing value reads as an empty
            // string, never null.
            get { return VALMEBEX.Serializer.DeserializeString(this.GetExtensionValueJson(TagExtensionName)) ?? string.Empty; }
            // Null is stored as an empty string, so clearing the tag leaves the extension present
            // with an empty value.
            set { this.SetExtensionValueJson(TagExtensionName, VALMEBEX.Serializer.SerializeString(value ?? string.Empty), false); }
        }

        /// <summary>
        /// Complete event handler.
        /// </summary>
        public SingleAction<UnsubscribeCompleteArgs> OnComplete { get; set; }

        /// <summary>
        /// Success event handler.
        /// </summary>
        public SingleAction<UnsubscribeSuccessArgs> OnSuccess { get; set; }

        /// <summary>
        /// Failure event handler.
        /// </summary>
        public SingleAction<UnsubscribeFailureArgs> OnFailure { get; set; }
        #endregion
    }
}
