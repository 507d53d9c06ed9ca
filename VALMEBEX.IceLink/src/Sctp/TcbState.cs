/*
 * SCTP association states; numbering starts at 2 and skips 5 through 8, so 0, 1 and 5 through 8
 * name no state.
 */
namespace VALMEBEX.IceLink.Sctp
{
    internal enum TcbState
    {
        CookieWait = 2,
        CookieEchoed = 3,
        Established = 4,
        ClosedNeverOpened = 9,
        Closed = 10,
        Failed = 11,
        Closing = 12,
        Failing = 13
    }
}
