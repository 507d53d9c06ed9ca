/*
 * Describes a STUN response to send to a TransportAddress, with an optional TURN relay and
 * success, failure and completion callbacks. The constructor requires the response and the
 * address; the relay and callbacks start null and are set afterwards through public setters.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class ICESendResponseArgs : Dynamic
    {
        public ICESendResponseArgs(STUNMessage response, TransportAddress address) : base()
        {
            // Either null argument throws a plain System.Exception, checked in the order response
            // then address, so a call with both null reports the response.
            if (response == null)
            {
                throw new Exception("response cannot be null.");
            }
            if (address == null)
            {
                throw new Exception("address cannot be null.");
            }

            Response = response;
            Address = address;
        }

        private STUNMessage _Response;
        public STUNMessage Response
        {
            get { return _Response; }
            set { _Response = value; }
        }

        private TransportAddress _Address;
        public TransportAddress Address
        {
            get { return _Address; }
            set { _Address = value; }
        }

        /// <summary>
        /// Not set by the constructor; it stays null unless a caller assigns it.
        /// </summary>
        private TransportAddress _TurnRelay;
        public TransportAddress TurnRelay
        {
            get { return _TurnRelay; }
            set { _TurnRelay = value; }
        }

        private SingleAction<ICESendResponseSuccessArgs> _OnSuccess;
        public SingleAction<ICESendResponseSuccessArgs> OnSuccess
        {
            get { return _OnSuccess; }
            set { _OnSuccess = value; }
        }

        private SingleAction<ICESendResponseFailureArgs> _OnFailure;
        public SingleAction<ICESendResponseFailureArgs> OnFailure
        {
            get { return _OnFailure; }
            set { _OnFailure = value; }
        }

        private SingleAction<ICESendResponseCompleteArgs> _OnComplete;
        public SingleAction<ICESendResponseCompleteArgs> OnComplete
        {
            get { return _OnComplete; }
            set { _OnComplete = value; }
        }
    }
}
