namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments raised before a publisher sends a service request, typed to the message.
    /// </summary>
    public class PublisherServiceRequestArgs : BasePublisherRequestEventArgsGeneric<Message>
    {
    }
}
