namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Represents service operation output values.
    /// </summary>
    public class ServiceCompleteArgs : BaseCompleteArgs
    {
    }
}
