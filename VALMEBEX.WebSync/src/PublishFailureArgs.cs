namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Failure arguments for a publish; the payload may be held as JSON or bytes and the other form
    /// is derived lazily.
    /// </summary>
    public class PublishFailureArgs : BaseFailureArgs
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
            // Encodes cached bytes as a Base64 JSON string on first read and keeps the result.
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
        /// The data for the publication in binary.
        /// </summary>
        public byte[] DataBytes
        {
            get
            {
                // Decodes only when bytes are missing; JSON that is not a Base64 string yields
                // null bytes, so IsBinary reports false.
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
            // Uses the DataBytes getter, so this may trigger and cache a decode.
            get
            {
                return (DataBytes != null);
            }
        }

        /// <summary>
        /// A network transmission tag that can be used to optimize network bandwidth.
        /// For more information, refer to the Network Bandwidth page in the documentation.
        /// </summary>
        public string Tag
        {
            // Read from the extensions each time; null when no tag is present.
            get
            {
                return Serializer.DeserializeString(GetExtensionValueJson(TagExtensionName));
            }
        }

        #endregion
    }
}
