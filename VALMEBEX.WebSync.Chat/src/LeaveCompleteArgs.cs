namespace VALMEBEX.WebSync.Chat
{
    /// <summary>
    /// Defines the arguments passed through a call to the onComplete/onFailure methods for the <see cref="IChatClient.Leave(LeaveArgs)"/> method.
    /// </summary>
    public class LeaveCompleteArgs : BaseCompleteArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VALMEBEX.WebSync.Chat.LeaveCompleteArgs"/> class.
        /// </summary>
        public LeaveCompleteArgs()
        {
        }
    }
}
