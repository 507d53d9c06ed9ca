/*
 * Disconnect request event arguments whose MethodArgs is typed as DisconnectArgs.
 */
namespace VALMEBEX.WebSync
{
    public class ClientDisconnectRequestArgs : BaseClientRequestEventArgsGeneric<DisconnectArgs>
    {
    }
}
