namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Failure arguments for a service call; the payload may be held as JSON or bytes and the other
    /// form is derived lazily.
    /// </summary>
    public class ServiceFailureArgs : BaseFailureArgs
    {
        #region Fields

        internal string _Channel;
        internal string _DataJson;
        internal byte[] _DataBytes;

        #endregion

        #region Properties

        /// <summary>
        /// The channel that the service request was received for.
        /// </summary>
        public string Channel { get { return _Channel; } }

        /// <summary>
        /// The data for the service request in JSON.
        /// </summary>
        public string DataJson
        {
            // Converts bytes to a JSON string holding their Base64 form on first read and caches
            // it, so later reads do not re-encode.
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
        /// The data for the service request in binary.
        /// </summary>
        public byte[] DataBytes
        {
            get
            {
                // Only decodes when no bytes are cached and JSON exists; JSON that is not a Base64
                // string leaves the bytes null, which makes IsBinary false.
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
        /// A flag indicating whether the service request is binary.
        /// </summary>
        public bool IsBinary
        {
            // Goes through DataBytes rather than the field, so JSON holding valid Base64 also
            // counts as binary.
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
            // Read from the message extensions on each access; null when no tag extension is
            // present.
            get
            {
                return Serializer.DeserializeString(GetExtensionValueJson(TagExtensionName));
            }
        }

        #endregion
    }
}
