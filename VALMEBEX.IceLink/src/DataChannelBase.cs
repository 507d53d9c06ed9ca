using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An IceLink DataChannel.
    /// </summary>
    public abstract class DataChannelBase<TDataChannel> : Dynamic,
        IDataChannel<TDataChannel>
    {
        #region Variables

        private readonly ILog _Log = Log.GetLogger(typeof(DataChannel));

        /// <summary>
        /// The id is generated once per instance and never changes.
        /// </summary>
        private readonly String _Id = Utility.GenerateId();

        private DataChannelStateMachine _StateMachine;

        // Prevents reentry into channel state machine related synchronous calls.
        private Object _StateLock = new Object();

        // Data Channel Stats
        private readonly AtomicLong _MessagesSent = new AtomicLong();
        private readonly AtomicLong _MessagesReceived = new AtomicLong();
        private readonly AtomicLong _BytesSent = new AtomicLong();
        private readonly AtomicLong _BytesReceived = new AtomicLong();

        /// <summary>
        /// Labels starting with this prefix are reserved. Public constructors reject them.
        /// </summary>
        internal const string InternalLabelPrefix = "fm/";

        #endregion

        #region Abstract

        protected abstract TDataChannel Instance { get; }

        public abstract Future<object> SendDataString(string dataString);
        public abstract Future<object> SendDataBytes(DataBuffer dataBytes);
        
        #endregion

        #region Properties

        /// <summary>
        /// Gets the identifier of the data channel.
        /// </summary>
        public String Id { get { return _Id; } }

        /// <summary>
        /// Gets the identifier of the stream to which this data channel is associated.
        /// </summary>
        public String StreamId { get; internal set; }

        /// <summary>
        /// Gets the identifier of the connection to which this data channel is associated.
        /// </summary>
        public String ConnectionId { get; internal set; }

        /// <summary>
        /// Gets the label of the data channel.
        /// </summary>
        /// <value>
        /// The label of the data stream.
        /// </value>
        public String Label { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the data channel is ordered.
        /// </summary>
        public Boolean Ordered { get; private set; }

        /// <summary>
        /// Gets the subprotocol used by the data channel.
        /// </summary>
        public String Subprotocol { get; private set; }

        private bool IsInternalLabel(string label)
        {
            // This is a culture-sensitive StartsWith, and a null label throws here.
            return label.StartsWith(InternalLabelPrefix);
        }

        /// <summary>
        /// Gets a value indicating whether the data channel is an internal data channel.
        /// </summary>
        public bool IsInternal
        {
            get
            {
                String label = Label;
                return label != null && IsInternalLabel(label);
            }
        }

        /// <summary>
        /// Gets or sets the callback invoked when data is received on the data channel.
        /// </summary>
        public Action1<DataChannelReceiveArgs> OnReceive { get; set; }

        internal object StateLock
        {
            get
            {
                return _StateLock;
            }
            set
            {
                // Swapping the lock triggers ProcessStateLockChange only when the object actually
                // changes. Reference equality is used.
                if (_StateLock != value)
                {
                    _StateLock = value;
                    ProcessStateLockChange();
                }
            }
        }
        
        protected virtual void ProcessStateLockChange() {}

        #endregion

        #region State

        /// <summary>
        /// The event raised when the state changes.
        /// </summary>
        public event Action1<TDataChannel> OnStateChange;

        /// <summary>
        /// Gets whether the data channel is terminating.
        /// </summary>
        public bool IsTerminating
        {
            get
            {
                return State == DataChannelState.Closing;
            }
        }

        /// <summary>
        /// Gets whether the data channel is terminated.
        /// </summary>
        public bool IsTerminated
        {
            get
            {
                return State == DataChannelState.Closed || State == DataChannelState.Failed;
            }
        }

        /// <summary>
        /// Gets whether the data channel is terminating or terminated.
        /// </summary>
        public bool IsTerminatingOrTerminated
        {
            get
            {
                return IsTerminating || IsTerminated;
            }
        }

        private void LogInvalidStateTransition(DataChannelState state)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug(String.Format("Data channel {0} ({1}) state for stream {2} for connection {3} is currently {4}. Cannot transition to {5} state."
                    , Id, Label, StreamId, ConnectionId, State.ToString().ToLower(), state.ToString().ToLower()));
            }
        }

        /// <summary>
        /// Gets the data channel state.
        /// </summary>
        /// <value>
        /// The data channel state.
        /// </value>
        public DataChannelState State
        {
            get
            {
                // The state machine is created in the constructor, so this is never null after
                // construction.
                return _StateMachine.State;
            }
        }

        internal bool SetState(DataChannelState state)
        {
            // The lock covers the transition, logging and the handlers, so the application
            // callback runs while the state lock is held.
            lock (StateLock)
            {
                // Update state machine.
                
                if (!_StateMachine.Transition(state))
                {
                    // Probably tried to close a closing or closed channel.
                    if ((state == State) ||
                        ((state == DataChannelState.Closing) && ((State == DataChannelState.Closed)
                        || (State == DataChannelState.Failed))))
                    {
                        // Repeated or late close requests fail silently. Other illegal moves fall
                        // through and are logged at debug level.
                        return false;
                    }
                    LogInvalidStateTransition(state);
                    return false;
                }

                if (Log.IsInfoEnabled)
                {
                    if (State == DataChannelState.Connected)
                    {
                        // Log time to connect.
                        Log.Info(String.Format("Data channel {0} ({1} for stream {2} for connection {3} took {4}ms to connect.", Id, Label,
                            StreamId, ConnectionId, _StateMachine.LastStateMillis));
                    }

                    Log.Info(String.Format("Setting data channel {0} ({1}) state for stream {2} for connection {3} to {4}."
                        , Id, Label, StreamId, ConnectionId, State.ToString().ToLower()));
                }

                // Raise the state change event.

                RaiseStateChange();

                // The application is notified before the subclass hook runs, and exceptions from
                // the application callback are logged and swallowed.
                ProcessStateChange();
            }

            return true;
        }

        private void RaiseStateChange()
        {
            // The delegate is copied before the null check so a concurrent unsubscribe cannot null
            // it between check and call.
            Action1<TDataChannel> stateRaise = OnStateChange;
            if (stateRaise != null)
            {
                try
                {
                    stateRaise(Instance);
                }
                catch (Exception ex)
                {
                    Log.Error(String.Format("Exception occurred while raising state change to the application code for data stream {0}.", _Id), ex);
                }
            }
        }

        /// <summary>
        /// Raises the state change behavior.
        /// </summary>
        protected virtual void ProcessStateChange() { }

        #endregion

        #region Constructor

        /// <summary>
        /// The internalChannel flag is the only way to use the reserved label prefix.
        /// </summary>
        protected DataChannelBase(String label, Boolean ordered, String subprotocol, bool internalChannel)
        {
            UpdatePropertyValues(label, ordered, subprotocol, internalChannel);
        }

        protected DataChannelBase(String label, Boolean ordered, String subprotocol)
        {
            UpdatePropertyValues(label, ordered, subprotocol, false);
        }

        private void UpdatePropertyValues(String label, Boolean ordered, String subprotocol, bool internalChannel)
        {
            if (!internalChannel && IsInternalLabel(label))
            {
                // The message mentions "fm", but the check is on the full "fm/" prefix.
                throw new Exception(String.Format("Invalid channel label {0}. Avoid labeling data channels with string starting with \"fm\""
                    , label));
            }
            Label = label;
            Ordered = ordered;
            Subprotocol = subprotocol;
            _StateMachine = new DataChannelStateMachine();
        }

        #endregion

        #region Stats

        /// <summary>
        /// Get the number of messages sent on this data channel.
        /// </summary>
        public Int64 MessagesSent { get { return _MessagesSent.Value; } }

        /// <summary>
        /// Get the number of messages received on this data channel.
        /// </summary>
        public Int64 MessagesReceived { get { return _MessagesReceived.Value; } }

        /// <summary>
        /// Gets the number of bytes sent on this data channel.
        /// </summary>
        public Int64 BytesSent { get { return _BytesSent.Value; } }

        /// <summary>
        /// Gets the number of bytes received on this data channel.
        /// </summary>
        public Int64 BytesReceived { get { return _BytesReceived.Value; } }

        #endregion

        #region Events

        internal event Action1<Int32> OnDataSent;

        internal event Action1<Int32> OnDataReceived;

        #endregion

        #region Methods

        /// <summary>
        /// Register a sent message in the data channel.
        /// </summary>
        /// <param name="dataLength">The length of the data in the message.</param>
        protected void RegisterDataSent(Int32 dataLength)
        {
            // Raise event.

            Action1<Int32> stateRaise = OnDataSent;
            // Handlers run before the counters change, so a handler reading the stats sees values
            // without this message. An exception here also skips the counting.
            if (stateRaise != null)
            {
                stateRaise(dataLength);
            }

            // Increment counters.

            _MessagesSent.Increment();
            _BytesSent.Add(dataLength);
        }

        /// <summary>
        /// Register a received message in the data channel.
        /// </summary>
        /// <param name="dataLength">The length of the data in the message.</param>
        protected void RegisterDataReceived(Int32 dataLength)
        {
            // Raise event.

            Action1<Int32> stateRaise = OnDataReceived;
            if (stateRaise != null)
            {
                stateRaise(dataLength);
            }

            // Increment counters.

            _MessagesReceived.Increment();
            _BytesReceived.Add(dataLength);
        }

        internal Function1<String, Object> GetRemoteConnectionInfo { get; set; }

        /// <summary>
        /// Raise a DataBytes received event.
        /// </summary>
        /// <param name="dataBytes">The received bytes.</param>
        protected void RaiseDataBytes(DataBuffer dataBytes)
        {
            RegisterDataReceived(dataBytes.Length);
            Action1<DataChannelReceiveArgs> onReceive = OnReceive;
            if (onReceive != null)
            {
                onReceive(new DataChannelReceiveArgs
                {
                    DataBytes = dataBytes
                });
            }
        }

        /// <summary>
        /// Raise a DataString received event.
        /// </summary>
        /// <param name="dataString">The received string.</param>
        protected void RaiseDataString(String dataString)
        {
            // A string counts its UTF-8 byte length, not its character count. For example, "é"
            // counts as 2 bytes.
            RegisterDataReceived(Utf8.Encode(dataString).Length);
            Action1<DataChannelReceiveArgs> onReceive = OnReceive;
            if (onReceive != null)
            {
                onReceive(new DataChannelReceiveArgs
                {
                    DataString = dataString
                });
            }
        }
        #endregion

        #region Send

        internal abstract void PromisedSendDataString(string dataString, int dataLength, Promise<object> promise);
        internal abstract void PromisedSendDataBytes(DataBuffer dataBytes, int dataLength, Promise<object> promise);

        /// <summary>
        /// Prepare and send message.
        /// </summary>
        /// <param name="buffer">The buffer to send.</param>
        /// <param name="promise">The promise to resolve after mfs transmit.</param>
        internal void PrepareAndSendMessage(DataBuffer buffer, Promise<Object> promise)
        {
            Int32 dataLength = buffer.Length;
            PromisedSendDataBytes(buffer, dataLength, promise);
        }

        /// <summary>
        /// Prepare and send message.
        /// </summary>
        /// <param name="msg">The string to send.</param>
        /// <param name="promise">The promise to resolve after mfs transmit.</param>
        internal void PrepareAndSendMessage(String msg, Promise<Object> promise)
        {
            // The length passed on is in UTF-8 bytes, matching how received strings are counted.
            Int32 dataLength = Utf8.Encode(msg).Length;
            PromisedSendDataString(msg, dataLength, promise);
        }

        #endregion

        #region Util

        /// <summary>
        /// Get the info associated with this data channel.
        /// </summary>
        public DataChannelInfo Info
        {
            get
            {
                // Info builds a new snapshot on each read, so later property changes do not affect
                // it.
                return new DataChannelInfo
                {
                    Id = Id,
                    Label = Label,
                    Ordered = Ordered,
                    Subprotocol = Subprotocol
                };
            }
        }

        #endregion
    }
}
