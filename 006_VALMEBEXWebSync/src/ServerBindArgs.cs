namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments for records that the server binds for the client on its own.
    /// </summary>
    public class ServerBindArgs : BaseSuccessArgs
    {
        #region Fields

        internal Record[] _Records;

        #endregion
    }
}
