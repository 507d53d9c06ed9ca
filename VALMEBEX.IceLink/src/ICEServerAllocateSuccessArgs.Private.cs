/*
 * Internal success args for an allocate exchange. Along with the MediaStream inherited from
 * BaseMediaStreamOutputArgs and the server address, host candidate, Username, Realm and Password
 * shared with the completion and failure args, it carries an ICEUdpServerReflexiveCandidate and an
 * ICEUdpRelayedCandidate.
 */
namespace VALMEBEX.IceLink
{
    internal class ICEServerAllocateSuccessArgs : BaseMediaStreamOutputArgs
    {
        public ICEServerAllocateSuccessArgs()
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

        private string _Username;
        public string Username
        {
            get { return _Username; }
            internal set { _Username = value; }
        }

        private string _Realm;
        public string Realm
        {
            get { return _Realm; }
            internal set { _Realm = value; }
        }

        /// <summary>
        /// Stored as plain text with an internal setter.
        /// </summary>
        private string _Password;
        public string Password
        {
            get { return _Password; }
            internal set { _Password = value; }
        }

        /// <summary>
        /// These two candidate properties are what set this class apart from the failure and
        /// completion args; each is null until assigned.
        /// </summary>
        private ICEUdpServerReflexiveCandidate _ServerReflexiveCandidate;
        public ICEUdpServerReflexiveCandidate ServerReflexiveCandidate
        {
            get { return _ServerReflexiveCandidate; }
            internal set { _ServerReflexiveCandidate = value; }
        }

        private ICEUdpRelayedCandidate _RelayedCandidate;
        public ICEUdpRelayedCandidate RelayedCandidate
        {
            get { return _RelayedCandidate; }
            internal set { _RelayedCandidate = value; }
        }
    }
}
