/*
 * Service response event arguments whose MethodArgs is typed as ServiceArgs.
 */
namespace VALMEBEX.WebSync
{
    public class ClientServiceResponseArgs : BaseClientResponseEventArgsGeneric<ServiceArgs>
    {
    }
}
