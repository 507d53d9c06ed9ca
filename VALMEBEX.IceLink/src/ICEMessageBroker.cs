namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents the base ICE message brokering functionality.
    /// </summary>
    internal abstract class ICEMessageBroker
    {
        protected ICEMessageBroker() : base()
        {
        }

        #region Fields

        /// <summary>
        /// Gets or sets the local preference.
        /// </summary>
        /// <value>
        /// The local preference.
        /// </value>
        public int LocalPreference
        {
            // An integer preference set by the owner of the broker. This class itself sets no
            // default or range.
            get;
            set;
        }

        #endregion
    }
}
