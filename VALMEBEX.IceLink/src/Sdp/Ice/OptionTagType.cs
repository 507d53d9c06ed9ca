/*
 * ICE option tags, with trickle as the only named tag and Unknown as the catch-all member.
 */
namespace VALMEBEX.IceLink.Sdp.Ice
{
    public enum OptionTagType
    {
        Unknown = 1,
        Trickle = 2
    }
}
