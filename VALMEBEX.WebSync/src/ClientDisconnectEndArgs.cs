namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments raised after a disconnect request has completed, typed to the disconnect method arguments.
    /// </summary>
    public class ClientDisconnectEndArgs : BaseClientEndEventArgsGeneric<DisconnectArgs>
    {
    }
}
