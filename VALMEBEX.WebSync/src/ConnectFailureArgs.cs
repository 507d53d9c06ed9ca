namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Failure arguments for a connect attempt, distinguishing a first connect from a reconnect.
    /// </summary>
    public class ConnectFailureArgs : BaseFailureArgs
    {
        #region Properties            

        /// <summary>
        /// A value indicating whether this was a reconnection attempt.
        /// </summary>
        public bool IsReconnect { get; internal set; }
        
        #endregion
    }
}
