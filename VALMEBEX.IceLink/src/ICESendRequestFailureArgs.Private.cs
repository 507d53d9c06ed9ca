/*
 * Internal failure args for a STUN request: the same broker, request, address, attempt, maximum
 * and TURN relay fields as the completion args, plus the Exception and a Stopped flag. All setters
 * are internal and every field starts at its default, null, 0 or false.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class ICESendRequestFailureArgs : Dynamic
    {
        public ICESendRequestFailureArgs() : base()
        {

        }

        private ICEMessageBroker _MessageBroker;
        public ICEMessageBroker MessageBroker
        {
            get { return _MessageBroker; }
            internal set { _MessageBroker = value; }
        }

        private STUNMessage _Request;
        public STUNMessage Request
        {
            get { return _Request; }
            internal set { _Request = value; }
        }

        private TransportAddress _Address;
        public TransportAddress Address
        {
            get { return _Address; }
            internal set { _Address = value; }
        }

        private int _Attempt;
        public int Attempt
        {
            get { return _Attempt; }
            internal set { _Attempt = value; }
        }

        private int _MaxAttempts;
        public int MaxAttempts
        {
            get { return _MaxAttempts; }
            internal set { _MaxAttempts = value; }
        }

        private TransportAddress _TurnRelay;
        public TransportAddress TurnRelay
        {
            get { return _TurnRelay; }
            internal set { _TurnRelay = value; }
        }

        /// <summary>
        /// Null until set; no constructor check requires it.
        /// </summary>
        private Exception _Exception;
        public Exception Exception
        {
            get { return _Exception; }
            internal set { _Exception = value; }
        }

        /// <summary>
        /// Stopped is a separate flag from Exception, so a failure may carry either, both or
        /// neither; it reads false unless set.
        /// </summary>
        private bool _Stopped;
        public bool Stopped
        {
            get { return _Stopped; }
            internal set { _Stopped = value; }
        }
    }
}
