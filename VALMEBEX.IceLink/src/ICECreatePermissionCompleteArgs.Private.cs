/*
 * Internal completion args for a permission request, carrying only the remote TransportAddress,
 * which stays null until library code sets it.
 */
namespace VALMEBEX.IceLink
{
    internal class ICECreatePermissionCompleteArgs : Dynamic
    {
        public ICECreatePermissionCompleteArgs() : base()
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
