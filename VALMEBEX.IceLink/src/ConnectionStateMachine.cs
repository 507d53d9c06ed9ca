namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A connection's state machine.
    /// </summary>
    public class ConnectionStateMachine :
        StateMachine<ConnectionState>
    {
        /// <summary>
        /// Creates a new connection state machine. Initializes validation to ensure
        /// that state transitions behave appropriately.
        /// </summary>
        public ConnectionStateMachine() :
            base(ConnectionState.New)
        {
            // Define new state transitions

            AddTransition(ConnectionState.New, ConnectionState.Initializing);
            // Connections follow the same shape as streams: New, Initializing, Connecting,
            // Connected, with Closing or Failing available from any live state.
            AddTransition(ConnectionState.New, ConnectionState.Failing);
            AddTransition(ConnectionState.New, ConnectionState.Closing);

            // Define initializing state transitions

            AddTransition(ConnectionState.Initializing, ConnectionState.Connecting);
            AddTransition(ConnectionState.Initializing, ConnectionState.Failing);
            AddTransition(ConnectionState.Initializing, ConnectionState.Closing);

            // Define connecting state transitions

            AddTransition(ConnectionState.Connecting, ConnectionState.Connected);
            AddTransition(ConnectionState.Connecting, ConnectionState.Failing);
            AddTransition(ConnectionState.Connecting, ConnectionState.Closing);

            // Define connected state transitions

            AddTransition(ConnectionState.Connected, ConnectionState.Failing);
            AddTransition(ConnectionState.Connected, ConnectionState.Closing);

            // Define closing state transitions

            AddTransition(ConnectionState.Closing, ConnectionState.Failing);
            // Closed and Failed have no outgoing transitions, so both are final.
            AddTransition(ConnectionState.Closing, ConnectionState.Closed);

            // Define failing state transitions

            AddTransition(ConnectionState.Failing, ConnectionState.Failed);
        }

        #region Methods

        /// <summary>
        /// Converts a state to a value.
        /// </summary>
        /// <param name="state">The state to convert.</param>
        /// <returns>
        /// The resulting value.
        /// </returns>
        protected override int StateToValue(ConnectionState state)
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
        protected override ConnectionState ValueToState(int value)
        {
            return (ConnectionState)value;
        }

        #endregion
    }
}
