/*
 * Internal success args for a bind exchange: the inherited MediaStream, server address and
 * ICEUdpHostCandidate, plus an ICEUdpServerReflexiveCandidate.
 */
namespace VALMEBEX.IceLink
{
    internal class ICEServerBindSuccessArgs : BaseMediaStreamOutputArgs
    {
        public ICEServerBindSuccessArgs()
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

        /// <summary>
        /// The only field beyond the completion args; unlike allocate success there is no relayed
        /// candidate here, and it stays null until assigned.
        /// </summary>
        private ICEUdpServerReflexiveCandidate _ServerReflexiveCandidate;
        public ICEUdpServerReflexiveCandidate ServerReflexiveCandidate
        {
            get { return _ServerReflexiveCandidate; }
            internal set { _ServerReflexiveCandidate = value; }
        }
    }
}
