/*
 * Lifecycle states of an SCTP transport, numbered 1 through 7; the default zero names none.
 */
namespace VALMEBEX.IceLink.Sctp
{
    internal enum TransportState
    {
        New = 1,
        Connecting = 2,
        Connected = 3,
        Closing = 4,
        Closed = 5,
        Failed = 6,
        Failing = 7
    }
}
