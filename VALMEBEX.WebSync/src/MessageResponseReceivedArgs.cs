namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments raised after the response to a batch of messages is received.
    /// </summary>
    public class MessageResponseReceivedArgs
    {
        /// <summary>
        /// The response messages.
        /// </summary>
        public Message[] Responses { get; set; }

        /// <summary>
        /// The sender of the messages.
        /// </summary>
        public object Sender { get; set; }
    }
}
