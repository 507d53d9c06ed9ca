namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A TURN allocation from one host candidate, tried against each server in turn with the relay
    /// credentials at the same index.
    /// </summary>
    internal class ICEServerAllocateArgs : Dynamic
    {
        public ICEServerAllocateArgs(ICEUdpHostCandidate hostCandidate, TransportAddress[] serverAddresses, string[] usernames, string[] realms, string[] passwords)
        {
            HostCandidate = hostCandidate;
            ServerAddresses = serverAddresses;
            Usernames = usernames;
            Realms = realms;
            Passwords = passwords;
        }

        public ICEUdpHostCandidate HostCandidate { get; private set; }

        public TransportAddress[] ServerAddresses { get; private set; }

        private string[] Usernames;
        private string[] Realms;
        private string[] Passwords;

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

        /// <summary>
        /// The relay username for the current server (null if none was given).
        /// </summary>
        public string Username
        {
            get { return At(Usernames); }
        }

        public string Realm
        {
            get { return At(Realms); }
        }

        public string Password
        {
            get { return At(Passwords); }
        }

        private string At(string[] values)
        {
            return (values != null && Index < values.Length) ? values[Index] : null;
        }

        public SingleAction<ICEServerAllocateSuccessArgs> OnSuccess { get; set; }

        public SingleAction<ICEServerAllocateFailureArgs> OnFailure { get; set; }

        public SingleAction<ICEServerAllocateCompleteArgs> OnComplete { get; set; }
    }
}
