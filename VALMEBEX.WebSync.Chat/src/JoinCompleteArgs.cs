namespace VALMEBEX.WebSync.Chat
{
    /// <summary>
    /// Defines the arguments passed through a call to the onComplete/onFailure methods for the <see cref="IChatClient.Join(JoinArgs)"/> method.
    /// </summary>
    public class JoinCompleteArgs : BaseCompleteArgs
    {
        /// <summary>
        /// Set internally from the join request; this public type offers only a getter.
        /// </summary>
        internal bool _IsRejoin;

        /// <summary>
        /// Initializes a new instance of the <see cref="VALMEBEX.WebSync.Chat.JoinCompleteArgs"/> class.
        /// </summary>
        public JoinCompleteArgs()
        {
        }

        /// <summary>
        /// Gets a value indicating whether this instance is a rejoin.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is a rejoin; otherwise, <c>false</c>.
        /// </value>
        public bool IsRejoin
        {
            get { return _IsRejoin; }
        }
    }
}
