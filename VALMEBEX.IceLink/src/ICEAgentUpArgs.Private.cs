/*
 * Internal args for an agent coming up, carrying whether this side is the Initiator and the array
 * of ICEMediaStream objects, stored by reference.
 */
namespace VALMEBEX.IceLink
{
    internal class ICEAgentUpArgs : Dynamic
    {
        public ICEAgentUpArgs() : base()
        {

        }

        private bool _Initiator;
        public bool Initiator
        {
            get { return _Initiator; }
            internal set { _Initiator = value; }
        }

        private ICEMediaStream[] _MediaStreams;
        public ICEMediaStream[] MediaStreams
        {
            get { return _MediaStreams; }
            internal set { _MediaStreams = value; }
        }
    }
}
