/*
 * Internal completion args for a bind exchange with a server: the inherited MediaStream, the
 * server TransportAddress and the ICEUdpHostCandidate, each null until assigned.
 */
namespace VALMEBEX.IceLink
{
    internal class ICEServerBindCompleteArgs : BaseMediaStreamOutputArgs
    {
        public ICEServerBindCompleteArgs()
            : base()
        {

        }

        private TransportAddress _ServerAddress;
        public TransportAddress ServerAddress
        {
            get { return _ServerAddress; }
            internal set { _ServerAddress = value; }
        }

        private ICEUdpHostCandidate _HostCandidate;
        public ICEUdpHostCandidate HostCandidate
        {
            get { return _HostCandidate; }
            internal set { _HostCandidate = value; }
        }
    }
}
