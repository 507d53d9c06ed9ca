namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Success arguments for a notify.
    /// </summary>
    public class NotifySuccessArgs : BaseSuccessArgs
    {
        #region Fields

        internal string _DataJson;
        internal byte[] _DataBytes;

        #endregion
    }
}
