namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN binding from one host candidate, tried against each server in turn: Index selects
    /// the server that is asked now.
    /// </summary>
    internal class ICEServerBindArgs : Dynamic
    {
        public ICEServerBindArgs(ICEUdpHostCandidate hostCandidate, TransportAddress[] serverAddresses)
        {
            HostCandidate = hostCandidate;
            ServerAddresses = serverAddresses;
        }

        public ICEUdpHostCandidate HostCandidate { get; private set; }

        public TransportAddress[] ServerAddresses { get; private set; }

        /// <summary>
        /// The index of the current server in <see cref="ServerAddresses"/>.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// The current server.
        /// </summary>
        public TransportAddress ServerAddress
        {
            get { return ServerAddresses[Index]; }
        }

        public SingleAction<ICEServerBindSuccessArgs> OnSuccess { get; set; }

        public SingleAction<ICEServerBindFailureArgs> OnFailure { get; set; }

        public SingleAction<ICEServerBindCompleteArgs> OnComplete { get; set; }
    }
}
