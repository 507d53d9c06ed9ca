
/*
 * Extends the shared candidate base with a TCP message broker that subclasses assign.
 */
namespace VALMEBEX.IceLink
{
    internal abstract class ICETcpCandidate :
        ICECandidate
    {
        #region Constructors

        public ICETcpCandidate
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
        /// Settable only by subclasses; it stays null until one assigns it.
        /// </summary>
        public ICETcpMessageBroker MessageBroker { get; protected set; }

        #endregion
    }
}
