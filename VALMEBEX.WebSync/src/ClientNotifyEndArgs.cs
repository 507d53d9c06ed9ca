namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments raised after a notify request has completed, typed to the notify method arguments.
    /// </summary>
    public class ClientNotifyEndArgs : BaseClientEndEventArgsGeneric<NotifyArgs>
    {
    }
}
