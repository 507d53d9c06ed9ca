using System;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Represents a notify operation; the data may be given as JSON or bytes and the other form is derived lazily.
    /// </summary>
    public class NotifyArgs : BaseInputArgs
    {
        #region Constructors

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        /// <param name="clientId">ID of the client to notify.</param>
        /// <param name="dataJson">Data in JSON.</param>
        public NotifyArgs(Guid clientId, string dataJson)
        {
            this.ClientId = clientId;
            this.DataJson = dataJson;
        }

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        /// <param name="clientId">ID of the client to notify.</param>
        /// <param name="dataJson">Data in JSON.</param>
        /// <param name="tag">Custom tag.</param>
        public NotifyArgs(Guid clientId, string dataJson, string tag)
        {
            this.ClientId = clientId;
            this.DataJson = dataJson;
            this.Tag = tag;
        }

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        /// <param name="clientId">ID of the client to notify.</param>
        /// <param name="dataBytes">Data in binary.</param>
        public NotifyArgs(Guid clientId, byte[] dataBytes)
        {
            this.ClientId = clientId;
            this.DataBytes = dataBytes;
        }

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        /// <param name="clientId">ID of the client to notify.</param>
        /// <param name="dataBytes">Data in binary.</param>
        /// <param name="tag">Custom tag.</param>
        public NotifyArgs(Guid clientId, byte[] dataBytes, string tag)
        {
            this.ClientId = clientId;
            this.DataBytes = dataBytes;
            this.Tag = tag;
        }

        #endregion

        #region Properties

        /// <summary>
        /// ID of the client to notify; it travels in the message extensions, which the server reads.
        /// </summary>
        public Guid ClientId
        {
            get { return Serializer.DeserializeGuid(GetExtensionValueJson(NotifyClientIdExtensionName)) ?? Guid.Empty; }
            set { SetExtensionValueJson(NotifyClientIdExtensionName, Serializer.SerializeGuid(value), false); }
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
        public SingleAction<NotifyCompleteArgs> OnComplete { get; set; }

        /// <summary>
        /// Success event handler.
        /// </summary>
        public SingleAction<NotifySuccessArgs> OnSuccess { get; set; }

        /// <summary>
        /// Failure event handler.
        /// </summary>
        public SingleAction<NotifyFailureArgs> OnFailure { get; set; }

        #endregion
    }
}
