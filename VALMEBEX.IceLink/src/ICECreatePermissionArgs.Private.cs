/*
 * Describes a request to create a permission for a remote TransportAddress, with optional success,
 * failure and completion callbacks. The constructor requires the address; the callbacks start null
 * and are assigned afterwards by the caller.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class ICECreatePermissionArgs : Dynamic
    {
        public ICECreatePermissionArgs(TransportAddress remoteAddress) : base()
        {
            // A null address throws a plain System.Exception, so the object never starts out
            // without a RemoteAddress.
            if (remoteAddress == null)
            {
                throw new Exception("remoteAddress cannot be null.");
            }
            RemoteAddress = remoteAddress;
        }

        private TransportAddress _RemoteAddress;
        public TransportAddress RemoteAddress
        {
            get { return _RemoteAddress; }
            // The public setter has no null check, so the constructor's guard holds only at
            // creation.
            set { _RemoteAddress = value; }
        }

        private SingleAction<ICECreatePermissionSuccessArgs> _OnSuccess;
        public SingleAction<ICECreatePermissionSuccessArgs> OnSuccess
        {
            get { return _OnSuccess; }
            set { _OnSuccess = value; }
        }

        private SingleAction<ICECreatePermissionFailureArgs> _OnFailure;
        public SingleAction<ICECreatePermissionFailureArgs> OnFailure
        {
            get { return _OnFailure; }
            set { _OnFailure = value; }
        }

        private SingleAction<ICECreatePermissionCompleteArgs> _OnComplete;
        public SingleAction<ICECreatePermissionCompleteArgs> OnComplete
        {
            get { return _OnComplete; }
            set { _OnComplete = value; }
        }
    }
}
