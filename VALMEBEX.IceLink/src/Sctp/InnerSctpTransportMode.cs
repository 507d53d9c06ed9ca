/*
 * Chooses whether the inner SCTP transport passes every packet on or filters out INIT chunks.
 */
namespace VALMEBEX.IceLink.Sctp
{
    internal enum InnerSctpTransportMode
    {
        DeliverAllPackets = 1,
        FilterOutINITChunks = 2
    }
}
