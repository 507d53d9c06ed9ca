namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Success arguments for a connect, recording the connection type finally chosen and whether it
    /// was a reconnect.
    /// </summary>
    public class ConnectSuccessArgs : BaseSuccessArgs
    {
        #region Properties            

        /// <summary>
        /// The final connection type used by the client.
        /// </summary>
        public ConnectionType ConnectionType { get; internal set; }

        /// <summary>
        /// A value indicating whether this was a reconnection attempt.
        /// </summary>
        public bool IsReconnect { get; internal set; }
        
        #endregion
    }
}
