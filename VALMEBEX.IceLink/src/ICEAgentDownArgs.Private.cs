/*
 * Internal args describing an agent going down: a Reason string plus two flags marking whether a
 * dead stream or a relay failure was detected.
 */
namespace VALMEBEX.IceLink
{
    internal class ICEAgentDownArgs : Dynamic
    {
        public ICEAgentDownArgs() : base()
        {

        }

        private string _Reason;
        public string Reason
        {
            get { return _Reason; }
            internal set { _Reason = value; }
        }

        /// <summary>
        /// Both flags default to false, so an unset flag reads as not detected.
        /// </summary>
        private bool _DeadStreamDetected;
        public bool DeadStreamDetected
        {
            get { return _DeadStreamDetected; }
            internal set { _DeadStreamDetected = value; }
        }

        private bool _RelayFailureDetected;
        public bool RelayFailureDetected
        {
            get { return _RelayFailureDetected; }
            internal set { _RelayFailureDetected = value; }
        }
    }
}
