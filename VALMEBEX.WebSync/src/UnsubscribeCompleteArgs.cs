namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments passed to the completion callback of an unsubscribe call; Forced is set internally
    /// and exposed read-only.
    /// </summary>
    public class UnsubscribeCompleteArgs : BaseCompleteArgs
    {
        #region Fields

        /// <summary>
        /// A flag indicating whether the unsubscribe was forced.
        /// </summary>
        internal bool _Forced;

        #endregion

        #region Properties

        /// <summary>
        /// A value indicating whether the unsubscribe was forced.
        /// </summary>
        public bool Forced { get { return _Forced; } }

        #endregion
    }
}
