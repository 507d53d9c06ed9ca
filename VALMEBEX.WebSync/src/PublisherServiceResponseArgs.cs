namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments raised after a publisher's service response, typed to the message.
    /// </summary>
    public class PublisherServiceResponseArgs : BasePublisherResponseEventArgsGeneric<Message>
    {
    }
}
