namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments raised after a notify response arrives, typed to the notify method arguments.
    /// </summary>
    public class ClientNotifyResponseArgs : BaseClientResponseEventArgsGeneric<NotifyArgs>
    {
    }
}
