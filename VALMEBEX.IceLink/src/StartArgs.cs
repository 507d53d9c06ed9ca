namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Callbacks an implementation of SignalProvider.Start invokes to report its outcome.
    /// </summary>
    public class StartArgs : Dynamic
    {
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public StartArgs()
        {
        }

        //
        // PROPERTIES
        //

        public SingleAction<StartCompleteArgs> OnComplete { get; set; }

        public SingleAction<StartFailureArgs> OnFailure { get; set; }

        public SingleAction<StartSuccessArgs> OnSuccess { get; set; }
    }
}
