/*
 * Connect response event arguments whose MethodArgs is typed as ConnectArgs.
 */
namespace VALMEBEX.WebSync
{
    public class ClientConnectResponseArgs : BaseClientResponseEventArgsGeneric<ConnectArgs>
    {
    }
}
