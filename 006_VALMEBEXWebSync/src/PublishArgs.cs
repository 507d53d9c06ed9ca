using System;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Represents a publish operation.
    /// </summary>
    public class PublishArgs : BaseInputArgs
    {
        #region Constructors

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        /// <param name="channel">Channel to publish to.</param>
        /// <param name="dataJson">Data in JSON.</param>
        /// <param name="tag">Custom tag.</param>
        public PublishArgs(string channel, string dataJson, string tag)
        {
            this.Channel = channel;
            this.DataJson = dataJson;
            this.Tag = tag;
        }

        #endregion

        #region Properties

        internal string _Channel;

        /// <summary>
        /// Channel to publish to.
        /// </summary>
        public string Channel
        {
            // A null channel is let through here; the client refuses it when the call is made.
            get { return _Channel; }
            set { _Channel = SharedGetChannel(SharedSetChannel(value)); }
        }

        internal string _DataJson;
        internal byte[] _DataBytes;

        /// <summary>
        /// Data in JSON.
        /// </summary>
        public string DataJson
        {
            get { return _DataJson; }
            set
            {
                if (value != null && !Serializer.IsValidJson(value))
                {
                    throw new Exception("The value is not valid JSON.");
                }
                _DataJson = value;
            }
        }

        /// <summary>
        /// A network transmission tag, kept in the "fm.tag" extension.
        /// </summary>
        public string Tag
        {
            get { return Serializer.DeserializeString(GetExtensionValueJson(TagExtensionName)) ?? string.Empty; }
            set { SetExtensionValueJson(TagExtensionName, Serializer.SerializeString(value ?? string.Empty), false); }
        }

        /// <summary>
        /// Complete event handler.
        /// </summary>
        public SingleAction<PublishCompleteArgs> OnComplete { get; set; }

        /// <summary>
        /// Success event handler.
        /// </summary>
        public SingleAction<PublishSuccessArgs> OnSuccess { get; set; }

        /// <summary>
        /// Failure event handler.
        /// </summary>
        public SingleAction<PublishFailureArgs> OnFailure { get; set; }

        #endregion
    }
}
