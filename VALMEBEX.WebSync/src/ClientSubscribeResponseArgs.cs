/*
 * Subscribe response event arguments whose MethodArgs is typed as SubscribeArgs.
 */
namespace VALMEBEX.WebSync
{
    public class ClientSubscribeResponseArgs : BaseClientResponseEventArgsGeneric<SubscribeArgs>
    {
    }
}
