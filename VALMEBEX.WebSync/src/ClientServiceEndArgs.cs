namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments raised after a service request has completed, typed to the service method arguments.
    /// </summary>
    public class ClientServiceEndArgs : BaseClientEndEventArgsGeneric<ServiceArgs>
    {
    }
}
