/*
 * Completion arguments for publishing that add nothing to the inherited BaseCompleteArgs members.
 */
namespace VALMEBEX.WebSync
{
    public class PublishCompleteArgs : BaseCompleteArgs
    {
    }
}
