using System.Linq;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Represents a subscribe operation on a channel.
    /// </summary>
    public class SubscribeArgs : BaseInputArgs
    {
        #region Constructors

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        /// <param name="channel">Channel to subscribe to.</param>
        public SubscribeArgs(string channel)
        {
            // The single channel is stored through the Channel setter, so it ends up in the same
            // array that Channels reads.
            this.Channel = channel;
        }

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        /// <param name="channels">Channels to subscribe to.</param>
        public SubscribeArgs(string[] channels)
        {
            // The array passes through SharedSetChannels before it is stored in _Channels.
            this.Channels = channels;
        }

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        /// <param name="channel">Channel to subscribe to.</param>
        /// <param name="tag">Custom tag.</param>
        public SubscribeArgs(string channel, string tag)
        {
            this.Channel = channel;
            this.Tag = tag;
        }

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        /// <param name="channels">Channels to subscribe to.</param>
        /// <param name="tag">Custom tag.</param>
        public SubscribeArgs(string[] channels, string tag)
        {
            this.Channels = channels;
            this.Tag = tag;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Channel and Channels both read and write this single backing array, so setting one
        /// replaces whatever the other set.
        /// </summary>
        internal string[] _Channels;

        /// <summary>
        /// Channel to subscribe to.
        /// </summary>
        public string Channel
        {
            // Reads go through the shared helper rather than returning the array directly, keeping
            // the single-channel view consistent with Channels.
            get { return Extensible.SharedGetChannel(this._Channels); }
            set { this._Channels = Extensible.SharedSetChannel(value); }
        }

        /// <summary>
        /// Channels to subscribe to.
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
            // The tag is stored as a JSON string extension under TagExtensionName rather than in a
            // field. An absent extension reads back as an empty string, never null.
            get { return VALMEBEX.Serializer.DeserializeString(this.GetExtensionValueJson(TagExtensionName)) ?? string.Empty; }
            // Null is normalised to an empty string before serialising, so the getter and setter
            // round-trip null as "".
            set { this.SetExtensionValueJson(TagExtensionName, VALMEBEX.Serializer.SerializeString(value ?? string.Empty), false); }
        }

        /// <summary>
        /// Complete event handler.
        /// </summary>
        /// <remarks>
        /// The complete event does not guarantee that authorization was obtained or a successful connection was established, etc.
        /// </remarks>
        public SingleAction<SubscribeCompleteArgs> OnComplete { get; set; }

        /// <summary>
        /// Receive event handler.
        /// </summary>
        /// <remarks>
        /// Indicates a message was received.
        /// <note type="caution">
        /// This event handler should never be set from the `Subscribe` overload that doesn't support this handler.
        /// </note>
        /// </remarks>
        public SingleAction<SubscribeReceiveArgs> OnReceive { get; set; }

        /// <summary>
        /// Success event handler.
        /// </summary>
        public SingleAction<SubscribeSuccessArgs> OnSuccess { get; set; }

        /// <summary>
        /// Failure event handler.
        /// </summary>
        public SingleAction<SubscribeFailureArgs> OnFailure { get; set; }

        /// <summary>
        /// Whether to resubscribe automatically.
        /// </summary>
        public bool? AutoResubscribe { get; set; }

        /// <summary>
        /// This is set internally to mark a subscribe that the client issues again itself, as
        /// opposed to one the caller starts.
        /// </summary>
        internal bool IsResubscribe { get; set; }
        #endregion
    }
}
