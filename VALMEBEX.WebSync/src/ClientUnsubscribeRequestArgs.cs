/*
 * Unsubscribe request event arguments whose MethodArgs is typed as UnsubscribeArgs.
 */
namespace VALMEBEX.WebSync
{
    public class ClientUnsubscribeRequestArgs : BaseClientRequestEventArgsGeneric<UnsubscribeArgs>
    {
    }
}
