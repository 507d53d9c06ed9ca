/*
 * Internal success args for a permission request, holding just the remote TransportAddress, null
 * until set.
 */
namespace VALMEBEX.IceLink
{
    internal class ICECreatePermissionSuccessArgs : Dynamic
    {
        public ICECreatePermissionSuccessArgs() : base()
        {

        }

        private TransportAddress _RemoteAddress;
        public TransportAddress RemoteAddress
        {
            get { return _RemoteAddress; }
            internal set { _RemoteAddress = value; }
        }
    }
}
