/*
 * Publisher publish request arguments that specialize their generic base to Publication.
 */
namespace VALMEBEX.WebSync
{
    public class PublisherPublishRequestArgs : BasePublisherRequestEventArgsGeneric<Publication>
    {
    }
}
