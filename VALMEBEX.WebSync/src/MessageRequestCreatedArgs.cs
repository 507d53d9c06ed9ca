namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments raised before a batch of messages is sent.
    /// </summary>
    public class MessageRequestCreatedArgs
    {
        /// <summary>
        /// The messages about to be sent.
        /// </summary>
        public Message[] Requests { get; set; }

        /// <summary>
        /// The sender of the messages.
        /// </summary>
        public object Sender { get; set; }
    }
}
