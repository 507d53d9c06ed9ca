/*
 * Internal args with a single Initiator flag, publicly settable and false by default.
 */
namespace VALMEBEX.IceLink
{
    internal class ICEAgentInitArgs : Dynamic
    {
        public ICEAgentInitArgs() : base()
        {

        }

        private bool _Initiator;
        public bool Initiator
        {
            get { return _Initiator; }
            set { _Initiator = value; }
        }
    }
}
