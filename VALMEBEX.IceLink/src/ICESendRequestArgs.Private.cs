/*
 * Describes a STUN request to send to a TransportAddress, with attempt bookkeeping, an optional
 * TURN relay and four callbacks typed by the BeforeSend, Success, Failure and Complete args. The
 * constructor requires the request and address; every other member is publicly settable and
 * assigned afterwards. The matching result args echo the request, address, attempt and relay
 * values back to the callbacks.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class ICESendRequestArgs : Dynamic
    {
        public ICESendRequestArgs(STUNMessage request, TransportAddress address) : base()
        {
            // A null request or address throws a plain System.Exception before any field is set.
            if (request == null)
            {
                throw new Exception("request cannot be null.");
            }
            if (address == null)
            {
                throw new Exception("address cannot be null.");
            }

            Request = request;
            Address = address;
            // Assigns the int default explicitly; EarliestTimeToSend and Attempt are left at their
            // default of 0.
            MaxAttempts = 0;
        }

        private long _EarliestTimeToSend;
        public long EarliestTimeToSend
        {
            get { return _EarliestTimeToSend; }
            set { _EarliestTimeToSend = value; }
        }

        private STUNMessage _Request;
        public STUNMessage Request
        {
            get { return _Request; }
            set { _Request = value; }
        }

        private TransportAddress _Address;
        public TransportAddress Address
        {
            get { return _Address; }
            set { _Address = value; }
        }

        /// <summary>
        /// Attempt and MaxAttempts are plain ints with no range check here.
        /// </summary>
        private int _Attempt;
        public int Attempt
        {
            get { return _Attempt; }
            set { _Attempt = value; }
        }

        private int _MaxAttempts;
        public int MaxAttempts
        {
            get { return _MaxAttempts; }
            set { _MaxAttempts = value; }
        }

        private TransportAddress _TurnRelay;
        public TransportAddress TurnRelay
        {
            get { return _TurnRelay; }
            set { _TurnRelay = value; }
        }

        private SingleAction<ICESendRequestSuccessArgs> _OnSuccess;
        public SingleAction<ICESendRequestSuccessArgs> OnSuccess
        {
            get { return _OnSuccess; }
            set { _OnSuccess = value; }
        }

        private SingleAction<ICESendRequestFailureArgs> _OnFailure;
        public SingleAction<ICESendRequestFailureArgs> OnFailure
        {
            get { return _OnFailure; }
            set { _OnFailure = value; }
        }

        private SingleAction<ICESendRequestCompleteArgs> _OnComplete;
        public SingleAction<ICESendRequestCompleteArgs> OnComplete
        {
            get { return _OnComplete; }
            set { _OnComplete = value; }
        }

        /// <summary>
        /// ICESendRequestBeforeSendArgs exposes a Cancel flag with a public setter, letting the
        /// receiver of this callback set it.
        /// </summary>
        private SingleAction<ICESendRequestBeforeSendArgs> _OnBeforeSend;
        public SingleAction<ICESendRequestBeforeSendArgs> OnBeforeSend
        {
            get { return _OnBeforeSend; }
            set { _OnBeforeSend = value; }
        }
    }
}
