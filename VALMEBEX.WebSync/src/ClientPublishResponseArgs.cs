/*
 * Publish response event arguments whose MethodArgs is typed as PublishArgs.
 */
namespace VALMEBEX.WebSync
{
    public class ClientPublishResponseArgs : BaseClientResponseEventArgsGeneric<PublishArgs>
    {
    }
}
