namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Common base for client request events; a handler sets Cancel to stop the method from
    /// proceeding.
    /// </summary>
    public abstract class BaseClientRequestEventArgs : BaseClientEventArgs
    {
        #region Public

        /// <summary>
        /// A flag indicating whether the method should be canceled.
        /// </summary>
        public bool Cancel { get; set; }

        #endregion
    }
}
