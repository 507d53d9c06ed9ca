namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Passed to StopArgs.OnComplete.
    /// </summary>
    public class StopCompleteArgs : Dynamic
    {
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public StopCompleteArgs()
        {
        }

        //
        // PROPERTIES
        //

        public SignalProvider SignalProvider { get; set; }
    }
}
