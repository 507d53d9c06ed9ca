namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments raised once the subscriptions and bindings are restored after a reconnect.
    /// </summary>
    public class StateRestoredArgs : BaseSuccessArgs
    {
    }
}
