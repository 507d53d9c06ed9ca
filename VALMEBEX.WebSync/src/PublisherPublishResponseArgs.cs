/*
 * Publisher publish response arguments that specialize their generic base to Publication.
 */
namespace VALMEBEX.WebSync
{
    public class PublisherPublishResponseArgs : BasePublisherResponseEventArgsGeneric<Publication>
    {
    }
}
