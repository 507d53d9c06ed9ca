/*
 * Unbind response event arguments whose MethodArgs is typed as UnbindArgs.
 */
namespace VALMEBEX.WebSync
{
    public class ClientUnbindResponseArgs : BaseClientResponseEventArgsGeneric<UnbindArgs>
    {
    }
}
