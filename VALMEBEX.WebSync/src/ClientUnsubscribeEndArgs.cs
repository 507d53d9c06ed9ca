namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments raised after a unsubscribe request has completed, typed to the unsubscribe method arguments.
    /// </summary>
    public class ClientUnsubscribeEndArgs : BaseClientEndEventArgsGeneric<UnsubscribeArgs>
    {
    }
}
