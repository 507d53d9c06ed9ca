/*
 * Internal base for result args that also carry an ICEMediaStream, so each subclass inherits the
 * MediaStream property.
 */
namespace VALMEBEX.IceLink
{
    internal class BaseMediaStreamOutputArgs : Dynamic
    {
        public BaseMediaStreamOutputArgs() : base()
        {

        }

        private ICEMediaStream _MediaStream;
        public ICEMediaStream MediaStream
        {
            get { return _MediaStream; }
            internal set { _MediaStream = value; }
        }
    }
}
