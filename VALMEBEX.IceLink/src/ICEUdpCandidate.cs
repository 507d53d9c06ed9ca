
/*
 * Extends the shared candidate base with a UDP message broker that subclasses assign.
 */
namespace VALMEBEX.IceLink
{
    internal abstract class ICEUdpCandidate:
        ICECandidate
    {
        #region Constructors

        public ICEUdpCandidate
        (
            string ipAddress,
            int port,
            int componentId,
            string sdpMediaType,
            int mediaStreamIndex
        ) : base(ipAddress, port, componentId, sdpMediaType, mediaStreamIndex)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// ICECandidatePair casts its local candidate to this type to reach this broker for local
        /// preference and for sending requests.
        /// </summary>
        public ICEUdpMessageBroker MessageBroker { get; protected set; }

        #endregion
    }
}
