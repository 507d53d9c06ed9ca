namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments passed to the completion callback of a notify call; adds nothing to the base.
    /// </summary>
    public class NotifyCompleteArgs : BaseCompleteArgs
    {
    }
}
