/*
 * Kinds of subscriber change, written as "subscribe" or "unsubscribe" in JSON.
 */
namespace VALMEBEX.WebSync.Subscribers
{
    public enum SubscriberChangeType
    {
        Subscribe = 1,
        Unsubscribe = 2
    }
}
