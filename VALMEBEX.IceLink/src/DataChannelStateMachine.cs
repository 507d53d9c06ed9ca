namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A data channel's state machine.
    /// </summary>
    public class DataChannelStateMachine :
        StateMachine<DataChannelState>
    {
        /// <summary>
        /// Creates a new data channel state machine. Initializes validation to ensure
        /// that state transitions behave appropriately.
        /// </summary>
        public DataChannelStateMachine() :
            base(DataChannelState.New)
        {
            // Define new state transitions

            AddTransition(DataChannelState.New, DataChannelState.Connecting);
            // Only the listed pairs are legal. Any other move, such as Connected back to
            // Connecting, makes Transition return false.
            AddTransition(DataChannelState.New, DataChannelState.Failed);
            AddTransition(DataChannelState.New, DataChannelState.Closing);

            // Define connecting state transitions

            AddTransition(DataChannelState.Connecting, DataChannelState.Connected);
            AddTransition(DataChannelState.Connecting, DataChannelState.Failed);
            AddTransition(DataChannelState.Connecting, DataChannelState.Closing);

            // Define connected state transitions

            AddTransition(DataChannelState.Connected, DataChannelState.Failed);
            AddTransition(DataChannelState.Connected, DataChannelState.Closing);

            // Define closing state transitions

            AddTransition(DataChannelState.Closing, DataChannelState.Failed);
            AddTransition(DataChannelState.Closing, DataChannelState.Closed);
        }

        #region Methods

        /// <summary>
        /// Converts a state to a value.
        /// </summary>
        /// <param name="state">The state to convert.</param>
        /// <returns>
        /// The resulting value.
        /// </returns>
        protected override int StateToValue(DataChannelState state)
        {
            return (int)state;
        }

        /// <summary>
        /// Converts a value to a state.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns>
        /// The resulting state.
        /// </returns>
        protected override DataChannelState ValueToState(int value)
        {
            return (DataChannelState)value;
        }

        #endregion
    }
}
