/*
 * Numeric states a candidate pair moves through during connectivity checks, and the kinds of
 * candidate, with values starting at one.
 */
namespace VALMEBEX.IceLink.Ice
{
    internal enum CandidatePairState
    {
        New = 1,
        Waiting = 2,
        InProgress = 3,
        Succeeded = 4,
        Failed = 5,
        Closed = 6,
        ConnectivityLost = 7
    }

    internal enum CandidateType
    {
        Host = 1,
        ServerReflexive = 2,
        PeerReflexive = 3,
        Relayed = 4,
        Unknown = 5
    }
}
