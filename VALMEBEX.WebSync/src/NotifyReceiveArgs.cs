namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments for a notification received from another client, including who sent it.
    /// </summary>
    public class NotifyReceiveArgs : BaseReceiveArgs
    {
        #region Constructors

        /// <summary>
        /// Provides arguments for an incoming notification.
        /// </summary>
        /// <param name="dataJson">A JSON representation of the data.</param>
        /// <param name="dataBytes">A byte array of the data.</param>
        /// <param name="connectionType">The connection type used by the server for this message.</param>
        /// <param name="reconnectAfter">The time in milliseconds until the next reconnection occurs as recommended by the server.</param>
        public NotifyReceiveArgs(string dataJson, byte[] dataBytes, ConnectionType connectionType, int reconnectAfter) :
            base(dataJson, dataBytes, connectionType, reconnectAfter)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Information about the client that sent the notification.
        /// </summary>
        public NotifyingClient NotifyingClient
        {
            get { return NotifyingClient.FromJson(GetExtensionValueJson(NotifyingClientExtensionName)); }
        }

        #endregion
    }
}
