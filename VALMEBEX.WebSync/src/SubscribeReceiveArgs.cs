namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments for a publication received on a subscribed channel, including who published it.
    /// </summary>
    public class SubscribeReceiveArgs : BaseReceiveArgs
    {
        #region Fields

        internal string _Channel;

        #endregion

        #region Constructors

        /// <summary>
        /// Provides arguments for an incoming subscribe event.
        /// </summary>
        /// <param name="channel">The channel that the publication was received for.</param>
        /// <param name="dataJson">A JSON representation of the data.</param>
        /// <param name="dataBytes">A byte array of the data.</param>
        /// <param name="connectionType">The connection type used by the server for this message.</param>
        /// <param name="reconnectAfter">The time in milliseconds until the next reconnection occurs as recommended by the server.</param>
        public SubscribeReceiveArgs(string channel, string dataJson, byte[] dataBytes, ConnectionType connectionType, int reconnectAfter) : 
            base(dataJson, dataBytes, connectionType, reconnectAfter)
        {
            // The base class stores the payload and connection details; only the channel is kept
            // here.
            _Channel = channel;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The channel that the publication was received for.
        /// </summary>
        public string Channel { get { return _Channel; } }

        /// <summary>
        /// A flag indicating whether the publication was sent by this client.
        /// </summary>
        public bool WasSentByMe
        {
            get
            {
                // False whenever either side is unknown, so publications with no publisher
                // extension or no client id never count as sent by this client.
                return (PublishingClient != null) && (Client != null) && (PublishingClient.ClientId.HasValue) &&
                    (PublishingClient.ClientId.Value == Client.ClientId);
            }
        }

        /// <summary>
        /// Information about the publishing client sending the publication.
        /// </summary>
        public PublishingClient PublishingClient 
        { 
            get
            {
                // Parsed again from the extension JSON on every access; callers using it
                // repeatedly should cache the result.
                return PublishingClient.FromJson(GetExtensionValueJson(PublishingClientExtensionName));
            }
        }

        #endregion
    }
}
