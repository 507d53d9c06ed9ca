namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments raised after a subscribe request has completed, typed to the subscribe method arguments.
    /// </summary>
    public class ClientSubscribeEndArgs : BaseClientEndEventArgsGeneric<SubscribeArgs>
    {
    }
}
