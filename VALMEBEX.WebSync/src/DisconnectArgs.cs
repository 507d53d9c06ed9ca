namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Represents a disconnect operation.
    /// </summary>
    public class DisconnectArgs : BaseInputArgs
    {
        #region Properties

        /// <summary>
        /// Complete event handler.
        /// </summary>
        public SingleAction<DisconnectCompleteArgs> OnComplete { get; set; }

        #endregion
    }
}
