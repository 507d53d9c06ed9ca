namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments raised before a notify request is sent, typed to the notify method arguments.
    /// </summary>
    public class ClientNotifyRequestArgs : BaseClientRequestEventArgsGeneric<NotifyArgs>
    {
    }
}
