/*
 * Internal completion args for an allocate exchange with a server, inheriting MediaStream from
 * BaseMediaStreamOutputArgs and adding the server address, the ICEUdpHostCandidate, and Username,
 * Realm and Password strings.
 */
namespace VALMEBEX.IceLink
{
    internal class ICEServerAllocateCompleteArgs : BaseMediaStreamOutputArgs
    {
        public ICEServerAllocateCompleteArgs()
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
        /// The three strings are plain text with no validation here; they, like the other
        /// properties, stay null until library code assigns them.
        /// </summary>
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
        /// Held as an ordinary string property, readable by any code in the assembly that receives
        /// these args.
        /// </summary>
        private string _Password;
        public string Password
        {
            get { return _Password; }
            internal set { _Password = value; }
        }
    }
}
