/*
 * Internal failure args for an allocate exchange: the same MediaStream, server address, host
 * candidate, Username, Realm and Password as the completion args, plus the Exception describing
 * the failure.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class ICEServerAllocateFailureArgs : BaseMediaStreamOutputArgs
    {
        public ICEServerAllocateFailureArgs()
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

        private string _Password;
        public string Password
        {
            get { return _Password; }
            internal set { _Password = value; }
        }

        /// <summary>
        /// Null until library code assigns it; the string properties above it are likewise unset by
        /// default.
        /// </summary>
        private Exception _Exception;
        public Exception Exception
        {
            get { return _Exception; }
            internal set { _Exception = value; }
        }
    }
}
