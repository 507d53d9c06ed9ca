using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Event args carried by the OnDataReceived event.
    /// </summary>
    public class DataChannelReceiveArgs
    {
        /// <summary>
        /// Written through SetRemoteConnectionInfo only.
        /// </summary>
        private Object _RemoteConnectionInfo;

        /// <summary>
        /// The data received in the form of a string on data channel.
        /// </summary>
        public String DataString { get; set; }

        /// <summary>
        /// The data received in the form of bytes on  the data channel.
        /// </summary>
        public DataBuffer DataBytes { get; set; }

        internal void SetRemoteConnectionInfo(Object remoteConnectionInfo)
        {
            _RemoteConnectionInfo = remoteConnectionInfo;
        }
    }
}
