namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments raised after a publish request has completed, typed to the publish method arguments.
    /// </summary>
    public class ClientPublishEndArgs : BaseClientEndEventArgsGeneric<PublishArgs>
    {
    }
}
