namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Represents bind operation output values.
    /// </summary>
    public class BindCompleteArgs : BaseCompleteArgs
    {
        /// <summary>
        /// Indicates if the bind was a rebind.
        /// </summary>
        /// <remarks>
        /// Rebinds are managed by the **WebSync.Client** and are not manually handled by the caller.
        /// </remarks>
        public bool IsRebind { get; internal set; }
    }
}
