namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Success arguments for a publish; the payload may be held as JSON or bytes and the other form
    /// is derived lazily.
    /// </summary>
    public class PublishSuccessArgs : BaseSuccessArgs
    {
        #region Fields

        internal string _Channel;
        internal string _DataJson;
        internal byte[] _DataBytes;

        #endregion

        #region Properties

        /// <summary>
        /// The channel that the publication was received for.
        /// </summary>
        public string Channel { get { return _Channel; } }

        /// <summary>
        /// The data for the publication in JSON.
        /// </summary>
        public string DataJson
        {
            get
            {
                // Encodes cached bytes as a Base64 JSON string on first read and keeps the result.
                if (_DataJson == null && _DataBytes != null)
                {
                    _DataJson = Serializer.SerializeString(Crypto.Base64Encode(_DataBytes));
                }
                return _DataJson;
            }
        }

        /// <summary>
        /// The data for the publication in binary.
        /// </summary>
        public byte[] DataBytes
        {
            get
            {
                // JSON that is not a Base64 string leaves the bytes null, so IsBinary reports
                // false.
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
        /// A flag indicating whether the publication is binary.
        /// </summary>
        public bool IsBinary
        {
            get
            {
                // Uses DataBytes, so this may trigger and cache a decode.
                return (DataBytes != null);
            }
        }

        /// <summary>
        /// A network transmission tag that can be used to optimize network bandwidth.
        /// For more information, refer to the Network Bandwidth page in the documentation.
        /// </summary>
        public string Tag
        {
            get
            {
                // Read from the extensions each time; null when no tag is present.
                return Serializer.DeserializeString(GetExtensionValueJson(TagExtensionName));
            }
        }

        #endregion
    }
}
