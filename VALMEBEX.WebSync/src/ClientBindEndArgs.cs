namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments raised after a bind request has completed, typed to the bind method arguments.
    /// </summary>
    public class ClientBindEndArgs : BaseClientEndEventArgsGeneric<BindArgs>
    {
    }
}
