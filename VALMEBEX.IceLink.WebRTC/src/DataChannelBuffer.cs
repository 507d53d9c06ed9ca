using VALMEBEX.IceLink.WebRTC;

namespace VALMEBEX.IceLink.WebRTC {
    /// <summary>
    /// Represents a data channel buffer.
    /// </summary>
    public class DataChannelBuffer : Dynamic {

        /// <summary>
        /// Gets the data.
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// Gets the synchronization source.
        /// </summary>
        public long SynchronizationSource { get; set; }

        //CONSTRUCTORS
        /// <summary>
        /// Creates a new instance of <see cref="DataChannelBuffer"/>.
        /// </summary>
        public DataChannelBuffer (string data, long synchronizationSource) {
            // Both values are stored as given, with no validation; a null data string is kept as
            // null.
            Data = data;
            SynchronizationSource = synchronizationSource;
        }
    }
}
