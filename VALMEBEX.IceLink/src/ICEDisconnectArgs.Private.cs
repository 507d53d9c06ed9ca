/*
 * Describes a disconnect with a reason and an optional completion callback.
 */
namespace VALMEBEX.IceLink
{
    internal class ICEDisconnectArgs : Dynamic
    {
        /// <summary>
        /// Unlike the other request args, the reason is stored without a null check, so null is
        /// accepted.
        /// </summary>
        public ICEDisconnectArgs(string reason) : base()
        {
            this.Reason = reason;
        }

        private string _Reason;
        public string Reason
        {
            get { return _Reason; }
            set { _Reason = value; }
        }

        private SingleAction<ICEDisconnectCompleteArgs> _OnComplete;
        public SingleAction<ICEDisconnectCompleteArgs> OnComplete
        {
            get { return _OnComplete; }
            set { _OnComplete = value; }
        }
    }
}
