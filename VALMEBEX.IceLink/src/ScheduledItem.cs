using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an item that has been added to a <see cref="Scheduler"/>.
    /// </summary>
    internal class ScheduledItem
    {
        /// <summary>
        /// Creates an instance of a <see cref="ScheduledItem"/>.
        /// </summary>
        /// <param name="defaultCallback">The invocation callback used when the scheduler invokes the item.</param>
        /// <param name="delay">The delay between time of addition and first invocation.</param>
        /// <param name="interval">The interval between invocations.</param>
        /// <param name="lifetimeLimit">The total time this item is valid (from first invocation). Specify <see cref="Unset"/> to represent no limit.</param>
        /// <param name="invocationCountLimit">The total number of invocations this item is valid for. Specify <see cref="Unset"/> to represent no limit.</param>
        public ScheduledItem(Action1<ScheduledItem> defaultCallback, int delay, int interval, int lifetimeLimit, int invocationCountLimit)
        {
            // The id is the key in the scheduler's dictionary, so each item is scheduled at most
            // once.
            Id = Utility.GenerateId();
            RecordDetailedInvocationTimes = false;
            DefaultCallback = defaultCallback;
            Interval = interval;
            Delay = delay;
            InvocationLifetimeLimit = lifetimeLimit;
            InvocationCountLimit = invocationCountLimit;
            InvocationCount = 0;
            // A multiplier of 1 keeps the interval fixed; for example 1.5 turns 100 ms into 150
            // and then 225.
            IntervalBackoffMultiplier = 1;
            OriginalInvocationTime = Unset;
            LastDefaultInvocationOccurred = false;
            Suspended = false;
            LastResumedTime = Unset;
            LastSuspendedTime = Unset;
            TotalSuspendedDuration = 0;
        }

        /// <summary>
        /// If specified, causes the scheduler to save a "snapshot" of the invocation time at each invocation.
        /// </summary>
        public bool RecordDetailedInvocationTimes { get; set; }

        private Dictionary<int, long> _InvocationTimes = new Dictionary<int, long>();
        /// <summary>
        /// Retrieves the invocation time of a certain scheduler invocation. The scheduler must have had <see cref="RecordDetailedInvocationTimes"/> enabled for invocation times to have been captured.
        /// </summary>
        /// <param name="attempt">The scheduler invocation number.</param>
        /// <returns></returns>
        public long GetInvocationTime(int attempt)
        {
            // -1 is returned for attempts that were never recorded.
            if (_InvocationTimes.ContainsKey(attempt))
            {
                return _InvocationTimes[attempt];
            }
            return -1;
        }

        /// <summary>
        /// If <see cref="RecordDetailedInvocationTimes"/> is enabled, the scheduler records a "snapshot" of the invocation time at each invocation. This method can be used to overwrite a snapshot.
        /// </summary>
        /// <param name="attempt">The scheduler invocation number.</param>
        /// <param name="time">The time to write to the snapshot.</param>
        public void SetInvocationTime(int attempt, long time)
        {
            // Entries are keyed by InvocationCount, which starts at 1 for the first invocation.
            _InvocationTimes[attempt] = time;
        }

        /// <summary>
        /// Gets or sets the timeout action invocation callback used when the scheduler invokes the item and finds it has reached its <see cref="InvocationLifetimeLimit"/> or <see cref="InvocationCountLimit"/>.
        /// </summary>
        /// <value>
        /// The invocation callback.
        /// </value>
        public Action1<ScheduledItem> TimeoutCallback { get; set; }

        /// <summary>
        /// Gets the last scheduler invocation attempt to be executed via the <see cref="DefaultCallback"/>. If <see cref="TimeoutCallback"/> is invoked, this will be the last attempt.
        /// </summary>
        /// <value>
        /// The last invocation.
        /// </value>
        public bool LastDefaultInvocationOccurred { get; internal set; }

        /// <summary>
        /// The delay between time of addition and first invocation.
        /// </summary>
        public int Delay { get; set; }

        private bool _Suspended;

        /// <summary>
        /// Gets the unique id of the scheduled item.
        /// </summary>
        /// <value>
        /// The unique id of the scheduled item.
        /// </value>
        public string Id { get; private set; }

        /// <summary>
        /// Gets or sets the invocation callback used when the scheduler invokes the item.
        /// </summary>
        /// <value>
        /// The invocation callback.
        /// </value>
        public Action1<ScheduledItem> DefaultCallback { get; set; }

        /// <summary>
        /// Gets or sets a state object that is stored with the scheduled item.
        /// </summary>
        /// <value>
        /// The state object.
        /// </value>
        public object State { get; set; }

        /// <summary>
        /// Gets or sets the scheduler invocation interval.
        /// </summary>
        /// <value>
        /// The invocation interval.
        /// </value>
        public int Interval { get; set; }

        /// <summary>
        /// Gets or sets the scheduler interval backoff multiplier. Every time this item is invoked, the current <see cref="Interval"/> is multiplied by this value.
        /// </summary>
        /// <value>
        /// The scheduler interval backoff multiplier.
        /// </value>
        public float IntervalBackoffMultiplier { get; set; }

        /// <summary>
        /// Gets or sets the next scheduler invocation time in milliseconds.
        /// </summary>
        /// <value>
        /// The next invocation time.
        /// </value>
        internal long NextInvocationTime { get; set; }

        private long _LastInvocationTime = Unset;
        /// <summary>
        /// Gets or sets the last scheduler invocation time in milliseconds.
        /// </summary>
        /// <value>
        /// The last invocation time.
        /// </value>
        internal long LastInvocationTime { get { return _LastInvocationTime; } set { _LastInvocationTime = value; } }

        /// <summary>
        /// Gets or sets the original invocation time in milliseconds. This is the time at which the first invocation occurred.
        /// </summary>
        /// <value>
        /// The original invocation time.
        /// </value>
        internal long OriginalInvocationTime { get; set; }

        /// <summary>
        /// Gets or sets the invocation count limit.
        /// </summary>
        /// <value>
        /// The invocation count limit.
        /// </value>
        public int InvocationCountLimit { get; set; }

        /// <summary>
        /// Gets or sets the invocation lifetime limit in milliseconds.
        /// </summary>
        /// <value>
        /// The invocation lifetime limit.
        /// </value>
        public int InvocationLifetimeLimit { get; set; }

        /// <summary>
        /// Gets the current number of times the item has been invoked (either via the default callback or, if limits are specified, the timeout callback).
        /// </summary>
        /// <value>
        /// The invocation count.
        /// </value>
        public int InvocationCount { get; internal set; }

        /// <summary>
        /// Gets or sets a value indicating whether the item is <see cref="Suspended"/>. If an item is <see cref="Suspended"/>, the scheduler does not tend to it.
        /// </summary>
        /// <value>
        ///   <c>true</c> if <see cref="Suspended"/>; otherwise, <c>false</c>.
        /// </value>
        public bool Suspended
        {
            get
            {
                return _Suspended;
            }
            set
            {
                // The change handler runs only on a real change, so setting the same value twice
                // does not record a second suspend or resume time.
                if (_Suspended != value)
                {
                    _Suspended = value;
                    // The delegate is copied to a local so that a concurrent Remove nulling it
                    // does not cause a null call.
                    var onSuspendStatusChanged = OnSuspendStatusChanged;
                    if (onSuspendStatusChanged != null) onSuspendStatusChanged(this);
                }
            }
        }

        /// <summary>
        /// Gets or sets the last time this item was suspended.
        /// </summary>
        /// <value>
        /// The last suspend time.
        /// </value>
        public long LastSuspendedTime { get; set; }

        /// <summary>
        /// Gets or sets the last time this item was resumed.
        /// </summary>
        /// <value>
        /// The last resume time.
        /// </value>
        public long LastResumedTime { get; set; }

        /// <summary>
        /// Gets or sets the total time this item spent in the suspended state.
        /// </summary>
        /// <value>
        /// The total suspend time.
        /// </value>
        public long TotalSuspendedDuration { get; set; }

        /// <summary>
        /// Gets or sets the suspend status changed delegate.
        /// </summary>
        /// <value>
        /// The suspend status changed delegate.
        /// </value>
        public Action1<ScheduledItem> OnSuspendStatusChanged { get; set; }

        /// <summary>
        /// Represents an unset value.
        /// </summary>
        /// <value>
        /// Always returns -1.
        /// </value>
        public static int Unset
        {
            get
            {
                return -1;
            }
        }

        /// <summary>
        /// Resets the scheduled item to an unscheduled state.
        /// </summary>
        public void Reset()
        {
            DefaultCallback = null;
            State = null;
            OriginalInvocationTime = Unset;
            InvocationCount = 0;
            Delay = 0;
            InvocationCountLimit = Unset;
            InvocationLifetimeLimit = Unset;
            NextInvocationTime = Unset;
            IntervalBackoffMultiplier = 1;

            LastDefaultInvocationOccurred = false;

            // This still fires OnSuspendStatusChanged if the item is suspended and registered,
            // which can shift its NextInvocationTime.
            Suspended = false;

            LastResumedTime = Unset;
            LastSuspendedTime = Unset;
            TotalSuspendedDuration = 0;

            _InvocationTimes.Clear();
        }
    }
}
