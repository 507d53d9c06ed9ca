using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// The event argument used when a message is received.
    /// </summary>
    public class DataChannelReceiveArgs : BaseLinkArgs
    {
        /// <summary>
        /// Instantiates a DataChannelReceiveArgs.
        /// </summary>
        public DataChannelReceiveArgs()
            : base()
        {
        }

        /// <summary>
        /// The information for the channel the message was received from.
        /// </summary>
        public DataChannelInfo ChannelInfo { get; internal set; }

        /// <summary>
        /// The data that was received.
        /// </summary>
        public string Data { get; internal set; }

        /// <summary>
        /// Converts this DataChannelReceiveArgs instance to JSON.
        /// </summary>
        /// <returns>The converted DataChannelReceiveArgs instance.</returns>
        public string ToJson()
        {
            // Serialization is delegated to the shared serializer, so the instance and static
            // forms give identical JSON.
            return DataChannelReceiveArgs.ToJson(this);
        }

        /// <summary>
        /// Converts the given DataChannelReceiveArgs instance to JSON.
        /// </summary>
        /// <param name="dataChannelReceiveArgs">The DataChannelReceiveArgs instance to convert to JSON.</param>
        /// <returns>The converted DataChannelReceiveArgs instance.</returns>
        public static string ToJson(DataChannelReceiveArgs dataChannelReceiveArgs)
        {
            return Serializer.SerializeDataChannelReceiveArgs(dataChannelReceiveArgs);
        }

        /// <summary>
        /// Converts the given JSON to a DataChannelReceiveArgs instance.
        /// </summary>
        /// <param name="dataChannelReceiveArgsJson">The JSON containing the DataChannelReceiveArgs instance.</param>
        /// <returns>The reconstructed DataChannelReceiveArgs instance.</returns>
        public static DataChannelReceiveArgs FromJson(string dataChannelReceiveArgsJson)
        {
            return Serializer.DeserializeDataChannelReceiveArgs(dataChannelReceiveArgsJson);
        }
    }
}
