namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments for channels that the server subscribes the client to on its own.
    /// </summary>
    public class ServerSubscribeArgs : BaseSuccessArgs
    {
        #region Fields

        internal string[] _Channels;

        #endregion
    }
}
