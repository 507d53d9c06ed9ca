namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments raised after a unbind request has completed, typed to the unbind method arguments.
    /// </summary>
    public class ClientUnbindEndArgs : BaseClientEndEventArgsGeneric<UnbindArgs>
    {
    }
}
