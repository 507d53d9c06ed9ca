/*
 * Bind request event arguments whose MethodArgs is typed as BindArgs.
 */
namespace VALMEBEX.WebSync
{
    public class ClientBindRequestArgs : BaseClientRequestEventArgsGeneric<BindArgs>
    {
    }
}
