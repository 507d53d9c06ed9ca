namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments raised before a publisher sends a notify request, typed to the notification.
    /// </summary>
    public class PublisherNotifyRequestArgs : BasePublisherRequestEventArgsGeneric<Notification>
    {
    }
}
