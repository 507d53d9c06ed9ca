namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Failure arguments for a notify.
    /// </summary>
    public class NotifyFailureArgs : BaseFailureArgs
    {
        #region Fields

        internal string _DataJson;
        internal byte[] _DataBytes;

        #endregion
    }
}
