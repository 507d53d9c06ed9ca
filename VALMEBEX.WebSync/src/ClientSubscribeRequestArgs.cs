/*
 * Subscribe request event arguments whose MethodArgs is typed as SubscribeArgs.
 */
namespace VALMEBEX.WebSync
{
    public class ClientSubscribeRequestArgs : BaseClientRequestEventArgsGeneric<SubscribeArgs>
    {
    }
}
