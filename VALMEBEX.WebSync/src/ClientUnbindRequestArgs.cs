/*
 * Unbind request event arguments whose MethodArgs is typed as UnbindArgs.
 */
namespace VALMEBEX.WebSync
{
    public class ClientUnbindRequestArgs : BaseClientRequestEventArgsGeneric<UnbindArgs>
    {
    }
}
