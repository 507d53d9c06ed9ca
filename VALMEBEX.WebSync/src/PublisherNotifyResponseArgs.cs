namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments raised after a publisher's notify response, typed to the notification.
    /// </summary>
    public class PublisherNotifyResponseArgs : BasePublisherResponseEventArgsGeneric<Notification>
    {
    }
}
