/*
 * Connect request event arguments whose MethodArgs is typed as ConnectArgs.
 */
namespace VALMEBEX.WebSync
{
    public class ClientConnectRequestArgs : BaseClientRequestEventArgsGeneric<ConnectArgs>
    {
    }
}
