/*
 * Unsubscribe response event arguments whose MethodArgs is typed as UnsubscribeArgs.
 */
namespace VALMEBEX.WebSync
{
    public class ClientUnsubscribeResponseArgs : BaseClientResponseEventArgsGeneric<UnsubscribeArgs>
    {
    }
}
