namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Base for arguments of data received on the stream; the payload may be held as JSON or bytes and
    /// the other form is derived lazily.
    /// </summary>
    public abstract class BaseReceiveArgs : BaseSuccessArgs
    {
        #region Fields

        internal string _DataJson;
        internal byte[] _DataBytes;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates the arguments for received data.
        /// </summary>
        /// <param name="dataJson">A JSON representation of the data.</param>
        /// <param name="dataBytes">A byte array of the data.</param>
        /// <param name="connectionType">The connection type used by the server for this message.</param>
        /// <param name="reconnectAfter">The time in milliseconds until the next reconnection occurs as recommended by the server.</param>
        public BaseReceiveArgs(string dataJson, byte[] dataBytes, ConnectionType connectionType, int reconnectAfter)
        {
            _DataJson = dataJson;
            _DataBytes = dataBytes;
            ConnectionType = connectionType;
            ReconnectAfter = reconnectAfter;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The data in JSON.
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
        }

        /// <summary>
        /// The data in binary.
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
        }

        /// <summary>
        /// A flag indicating whether the data is binary.
        /// </summary>
        public bool IsBinary
        {
            get { return (DataBytes != null); }
        }

        /// <summary>
        /// The tag that the sender gave the data.
        /// </summary>
        public string Tag
        {
            get { return Serializer.DeserializeString(GetExtensionValueJson(TagExtensionName)) ?? string.Empty; }
        }

        /// <summary>
        /// The connection type used by the server for this message.
        /// </summary>
        public ConnectionType ConnectionType { get; private set; }

        /// <summary>
        /// The time in milliseconds until the next reconnection; a callback may change it, and the
        /// client reads it back afterwards.
        /// </summary>
        public int ReconnectAfter { get; set; }

        #endregion
    }
}
