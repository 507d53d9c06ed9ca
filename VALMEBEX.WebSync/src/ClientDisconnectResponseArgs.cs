/*
 * Disconnect response event arguments whose MethodArgs is typed as DisconnectArgs.
 */
namespace VALMEBEX.WebSync
{
    public class ClientDisconnectResponseArgs : BaseClientResponseEventArgsGeneric<DisconnectArgs>
    {
    }
}
