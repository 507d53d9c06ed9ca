/*
 * Publish request event arguments whose MethodArgs is typed as PublishArgs.
 */
namespace VALMEBEX.WebSync
{
    public class ClientPublishRequestArgs : BaseClientRequestEventArgsGeneric<PublishArgs>
    {
    }
}
