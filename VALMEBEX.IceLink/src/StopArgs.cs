namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Callbacks an implementation of SignalProvider.Stop invokes to report its outcome.
    /// </summary>
    public class StopArgs : Dynamic
    {
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public StopArgs()
        {
        }

        //
        // PROPERTIES
        //

        public SingleAction<StopCompleteArgs> OnComplete { get; set; }

        public SingleAction<StopFailureArgs> OnFailure { get; set; }

        public SingleAction<StopSuccessArgs> OnSuccess { get; set; }
    }
}
