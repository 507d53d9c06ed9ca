/*
 * Media stream id semantic tokens; Wms, at 1, is the only member, so the default zero names none.
 */
namespace VALMEBEX.IceLink.Sdp
{
    public enum MediaStreamIdSemanticToken
    {
        Wms = 1
    }
}
