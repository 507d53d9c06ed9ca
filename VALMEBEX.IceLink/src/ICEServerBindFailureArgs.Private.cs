/*
 * Internal failure args for a bind exchange: the inherited MediaStream, the server address and
 * ICEUdpHostCandidate, plus the Exception.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class ICEServerBindFailureArgs : BaseMediaStreamOutputArgs
    {
        public ICEServerBindFailureArgs()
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
        /// Unlike the allocate args, bind args carry no Username, Realm or Password; the Exception
        /// is the only addition to the completion fields.
        /// </summary>
        private Exception _Exception;
        public Exception Exception
        {
            get { return _Exception; }
            internal set { _Exception = value; }
        }
    }
}
