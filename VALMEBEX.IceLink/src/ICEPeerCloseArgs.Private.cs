/*
 * Holds a publicly settable Reason string; it derives directly from object, not Dynamic.
 */
namespace VALMEBEX.IceLink
{
    internal class ICEPeerCloseArgs
    {
        public ICEPeerCloseArgs()
            : base()
        {

        }

        private string _Reason;
        public string Reason
        {
            get { return _Reason; }
            set { _Reason = value; }
        }
    }
}
