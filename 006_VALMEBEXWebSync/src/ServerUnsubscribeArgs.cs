namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments for channels that the server unsubscribes the client from on its own.
    /// </summary>
    public class ServerUnsubscribeArgs : BaseSuccessArgs
    {
        #region Fields

        internal string[] _Channels;

        #endregion
    }
}
