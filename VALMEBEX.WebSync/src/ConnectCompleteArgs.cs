using System.Security.Principal;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Represents connection output values.
    /// </summary>
    public class ConnectCompleteArgs : BaseCompleteArgs
    {
        /// <summary>
        /// Indicates if this connection was a reconnect.
        /// </summary>
        /// <remarks>
        /// Reconnects are managed by the **WebSync.Client** and are not manually handled by the caller.
        /// </remarks>
        public bool IsReconnect { get; internal set; }
    }
}
