namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments raised after a connect request has completed, typed to the connect method arguments.
    /// </summary>
    public class ClientConnectEndArgs : BaseClientEndEventArgsGeneric<ConnectArgs>
    {
    }
}
