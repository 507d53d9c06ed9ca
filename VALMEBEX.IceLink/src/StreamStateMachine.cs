namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A stream's state machine.
    /// </summary>
    public class StreamStateMachine :
        StateMachine<StreamState>
    {
        /// <summary>
        /// Creates a new stream state machine. Initializes validation to ensure
        /// that state transitions behave appropriately.
        /// </summary>
        public StreamStateMachine() :
            base(StreamState.New)
        {
            // Define new state transitions

            AddTransition(StreamState.New, StreamState.Initializing);
            // Unlike data channels, streams fail through an intermediate Failing state, and only
            // Failing can reach Failed.
            AddTransition(StreamState.New, StreamState.Failing);
            AddTransition(StreamState.New, StreamState.Closing);

            // Define initializing state transitions

            AddTransition(StreamState.Initializing, StreamState.Connecting);
            AddTransition(StreamState.Initializing, StreamState.Failing);
            AddTransition(StreamState.Initializing, StreamState.Closing);

            // Define connecting state transitions

            AddTransition(StreamState.Connecting, StreamState.Connected);
            AddTransition(StreamState.Connecting, StreamState.Failing);
            AddTransition(StreamState.Connecting, StreamState.Closing);

            // Define connected state transitions

            AddTransition(StreamState.Connected, StreamState.Failing);
            AddTransition(StreamState.Connected, StreamState.Closing);

            // Define closing state transitions

            AddTransition(StreamState.Closing, StreamState.Failing);
            AddTransition(StreamState.Closing, StreamState.Closed);

            // Define failing state transitions

            AddTransition(StreamState.Failing, StreamState.Failed);
        }

        #region Methods

        /// <summary>
        /// Converts a state to a value.
        /// </summary>
        /// <param name="state">The state to convert.</param>
        /// <returns>
        /// The resulting value.
        /// </returns>
        protected override int StateToValue(StreamState state)
        {
            return (int) state;
        }

        /// <summary>
        /// Converts a value to a state.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns>
        /// The resulting state.
        /// </returns>
        protected override StreamState ValueToState(int value)
        {
            // This is an unchecked cast. An out-of-range value produces an undefined enum member
            // instead of an error.
            return (StreamState)value;
        }

        #endregion
    }
}
