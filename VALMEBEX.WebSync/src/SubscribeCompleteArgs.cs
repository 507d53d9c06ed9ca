namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments passed to the completion callback of a subscribe call, noting whether it was a
    /// resubscribe.
    /// </summary>
    public class SubscribeCompleteArgs : BaseCompleteArgs
    {
        #region Properties

        /// <summary>
        /// A flag indicating whether the subscription was a re-subscription.
        /// </summary>
        public bool IsResubscribe { get; internal set; }

        #endregion
    }
}
