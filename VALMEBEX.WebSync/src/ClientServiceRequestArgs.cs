/*
 * Service request event arguments whose MethodArgs is typed as ServiceArgs.
 */
namespace VALMEBEX.WebSync
{
    public class ClientServiceRequestArgs : BaseClientRequestEventArgsGeneric<ServiceArgs>
    {
    }
}
