/*
 * SCTP congestion control phases, numbered from 1, so the default zero matches neither.
 */
namespace VALMEBEX.IceLink.Sctp
{
    internal enum CongestionControlPhase
    {
        SlowStart = 1,
        CongestionAvoidance = 2
    }
}
