using System;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Represents a publish operation; the data may be given as JSON or bytes and the other form is derived lazily.
    /// </summary>
    public class PublishArgs : BaseInputArgs
    {
        #region Constructors

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        /// <param name="channel">Channel to publish to.</param>
        /// <param name="dataJson">Data in JSON.</param>
        public PublishArgs(string channel, string dataJson)
        {
            this.Channel = channel;
            this.DataJson = dataJson;
        }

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

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        /// <param name="channel">Channel to publish to.</param>
        /// <param name="dataBytes">Data in binary.</param>
        public PublishArgs(string channel, byte[] dataBytes)
        {
            this.Channel = channel;
            this.DataBytes = dataBytes;
        }

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        /// <param name="channel">Channel to publish to.</param>
        /// <param name="dataBytes">Data in binary.</param>
        /// <param name="tag">Custom tag.</param>
        public PublishArgs(string channel, byte[] dataBytes, string tag)
        {
            this.Channel = channel;
            this.DataBytes = dataBytes;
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
            get
            {
                if (_DataJson == null && _DataBytes != null)
                {
                    _DataJson = Serializer.SerializeString(Crypto.Base64Encode(_DataBytes));
                }
                return _DataJson;
            }
            set
            {
                if (value != null && !Serializer.IsValidJson(value))
                {
                    throw new Exception("The value is not valid JSON.");
                }
                _DataJson = value;
                _DataBytes = null;
            }
        }

        /// <summary>
        /// Data in binary.
        /// </summary>
        public byte[] DataBytes
        {
            get
            {
                if (_DataBytes == null && _DataJson != null)
                {
                    byte[] dataBytes;
                    if (!Crypto.TryBase64Decode(Serializer.DeserializeString(_DataJson), out dataBytes))
                    {
                        dataBytes = null;
                    }
                    _DataBytes = dataBytes;
                }
                return _DataBytes;
            }
            set
            {
                _DataJson = null;
                _DataBytes = value;
            }
        }

        /// <summary>
        /// A flag indicating whether the data is binary.
        /// </summary>
        public bool IsBinary
        {
            get { return (DataBytes != null); }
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
