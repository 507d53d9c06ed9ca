namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments for records that the server unbinds for the client on its own.
    /// </summary>
    public class ServerUnbindArgs : BaseSuccessArgs
    {
        #region Fields

        internal Record[] _Records;

        #endregion
    }
}
