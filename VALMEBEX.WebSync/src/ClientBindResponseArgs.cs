/*
 * Bind response event arguments whose MethodArgs is typed as BindArgs.
 */
namespace VALMEBEX.WebSync
{
    public class ClientBindResponseArgs : BaseClientResponseEventArgsGeneric<BindArgs>
    {
    }
}
