/*
 * Runs timed callbacks from a single background loop thread. Add, Remove, Trigger and suspend
 * changes edit a dictionary of ScheduledItem keyed by Id under the _Condition lock and pulse it.
 * The loop waits until the nearest due time or a pulse, then decides for each item whether to
 * invoke it, reschedule it, or drop it for exceeding its count or lifetime limit. Callbacks are
 * dispatched through ManagedThread.Dispatch outside the lock, and the loop waits for all default
 * callbacks of a pass before starting the next one. Start must come before Stop; Stop's promise
 * resolves once the loop exits.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an IceLink-owned scheduler.
    /// </summary>
    internal sealed class Scheduler
    {
        /// <summary>
        /// Represents an unset int value.
        /// </summary>
        private static int Unset
        {
            get
            {
                return -1;
            }
        }

        private static ILog _log = Log.GetLogger(typeof(Scheduler));

        /// <summary>
        /// Supplied by the caller and used here only to guard _Started; item state is guarded by
        /// _Condition.
        /// </summary>
        private object _Lock;

        /// <summary>
        /// Creates an instance of the scheduler class.
        /// </summary>
        /// <param name="lockObject">An object containing a lock for thread safety.</param>
        public Scheduler(object lockObject)
        {
            _Lock = lockObject;
        }

        private ManagedCondition _Condition = new ManagedCondition();
        /// <summary>
        /// Lets the loop wait until every default callback dispatched in the current pass has run.
        /// </summary>
        private ManagedCondition _CallbackCondition = new ManagedCondition();
        private Dictionary<string, ScheduledItem> _ScheduledItems = new Dictionary<string, ScheduledItem>();

        /// <summary>
        /// Volatile because Stop clears it on another thread while the loop tests it in its while
        /// condition.
        /// </summary>
        private volatile bool _Active;
        /// <summary>
        /// Never reset, so a stopped scheduler cannot be started again.
        /// </summary>
        private bool _Started;
        private Promise<object> _Exited;
        /// <summary>
        /// Default callbacks from the current pass that are still running; each one counts down
        /// under _CallbackCondition.
        /// </summary>
        private int _CallbackCounter;
        private ManagedThread _Thread;

        /// <summary>
        /// Starts the scheduler.
        /// </summary>
        /// <returns>True if the scheduler started, false otherwise.</returns>
        public bool Start()
        {
            lock (_Lock)
            {
                // A second Start, even after Stop, returns false without creating another thread.
                if (_Started)
                {
                    return false;
                }

                _Started = true;
            }

            // Set before the thread starts so the loop's first check of _Active passes.
            _Active = true;

            _Thread = new ManagedThread(Loop);
            _Thread.Start();

            return true;
        }

        /// <summary>
        /// Stops the scheduler.
        /// </summary>
        /// <returns>A promise that is resolved when the scheduler has stopped.</returns>
        public Future<object> Stop()
        {
            lock (_Lock)
            {
                if (!_Started)
                {
                    var promise = new Promise<object>();
                    promise.Reject(new Exception("Scheduler has never been started."));
                    return promise;
                }
            }

            lock (_Condition)
            {
                if (!_Active)
                {
                    var promise = new Promise<object>();
                    promise.Reject(new Exception("Scheduler has already been stopped."));
                    return promise;
                }

                // Assigned before _Active is cleared, so whichever exit path the loop takes finds
                // the promise in place.
                _Exited = new Promise<object>();

                _Active = false;
                // Wakes a waiting loop so it sees the cleared flag without waiting for the next
                // due item.
                _Condition.Pulse();
            }

            return _Exited;
        }

        /// <summary>
        /// Immediately triggers the callback for a specific scheduled item.
        /// </summary>
        /// <param name="item">The item to trigger.</param>
        public void Trigger(ScheduledItem item)
        {
            lock (_Condition)
            {
                // Removing first makes Add take its new-item branch, which sets the next time to
                // now and re-attaches the suspend handler.
                Remove(item);
                item.Delay = 0;
                Add(item);
            }
        }

        /// <summary>
        /// Adds the scheduled item the the master list of items for thread invocation.
        /// </summary>
        /// <param name="item">The item to add.</param>
        public void Add(ScheduledItem item)
        {
            lock (_Condition)
            {
                if (_ScheduledItems.ContainsKey(item.Id))
                {
                    // An item already scheduled is only moved earlier, never later. Example: next
                    // time 5000, now 1000 and delay 0 move it to 1000; with delay 10000 it stays
                    // at 5000.
                    if (item.NextInvocationTime > GetCurrentTime() + item.Delay)
                    {
                        item.NextInvocationTime = GetCurrentTime() + item.Delay;
                    }
                }
                else
                {
                    item.NextInvocationTime = GetCurrentTime() + item.Delay;
                    _ScheduledItems[item.Id] = item;
                    // Hooks suspend and resume so pauses shift the schedule; Remove unhooks it.
                    item.OnSuspendStatusChanged = ProcessSuspendedStatusChanged;
                }
                // The loop ignores suspended items, so waking it would be pointless.
                if (!item.Suspended)
                {
                    _Condition.Pulse();
                }
            }
        }

        private void ProcessSuspendedStatusChanged(ScheduledItem item)
        {
            if (item.Suspended)
            {
                // Only the time is recorded; no pulse is needed because the loop already skips
                // suspended items.
                item.LastSuspendedTime = GetCurrentTime();
            }
            else
            {
                lock (_Condition)
                {
                    item.LastResumedTime = GetCurrentTime();
                    if (item.LastSuspendedTime != ScheduledItem.Unset)
                    {
                        var timeSuspended = item.LastResumedTime - item.LastSuspendedTime;
                        // The pause is credited only after the first invocation, since the
                        // lifetime starts there. Example: suspended at 2000 and resumed at 2600
                        // pushes the next time back by 600 and adds 600 to the suspended total,
                        // which the lifetime checks subtract.
                        if (timeSuspended > 0 && item.InvocationCount > 0)
                        {
                            item.TotalSuspendedDuration += timeSuspended;
                            item.NextInvocationTime += timeSuspended;
                        }
                    }
                    // Wakes the loop so it recomputes its wait with the resumed item included.
                    _Condition.Pulse();
                }
            }
        }

        /// <summary>
        /// Returns true if the specified item is scheduled, false otherwise.
        /// </summary>
        /// <param name="item">The item for which to check.</param>
        /// <returns>True if the specified item is scheduled, false otherwise.</returns>
        public bool ItemIsScheduled(ScheduledItem item)
        {
            lock (_Condition)
            {
                return _ScheduledItems.ContainsKey(item.Id);
            }
        }

        /// <summary>
        /// Removes a scheduled item from the master list of items for thread invocation.
        /// </summary>
        /// <param name="item">The item to remove.</param>
        /// <returns>True if the item was removed, false otherwise.</returns>
        public bool Remove(ScheduledItem item)
        {
            if (item != null)
            {
                lock (_Condition)
                {
                    var key = item.Id;
                    // Looks up by Id, so the stored instance is the one unhooked and removed, even
                    // if a different object with that Id was passed.
                    if (_ScheduledItems.TryGetValue(key, out item))
                    {
                        item.OnSuspendStatusChanged = null;
                        _ScheduledItems.Remove(key);
                        return true;
                    }
                    return false;
                }
            }
            return false;
        }

        private void Loop(ManagedThread thread)
        {
            var currentTime = 0l;
            var minDelta = Unset;
            var item = (ScheduledItem)null;
            var itemRemoveTimeoutKeyList = new List<ScheduledItem>();
            var itemRemoveTimeoutList = new List<ScheduledItem>();
            var itemRemoveInvalidList = new List<ScheduledItem>();
            // Each pass waits for the nearest due item, classifies items under the lock, then runs
            // callbacks outside it.
            while (_Active)
            {
                thread.LoopBegin();

                lock (_Condition)
                {
                    currentTime = GetCurrentTime();

                    minDelta = Unset;
                    foreach (var key in _ScheduledItems.Keys)
                    {
                        if (_ScheduledItems.TryGetValue(key, out item) && item != null && !item.Suspended)
                        {
                            // Time until the item is due, floored at 0 for overdue items. Example:
                            // due at 1500 with now 1000 gives 500.
                            var delta = MathAssistant.Max(0, (int)(item.NextInvocationTime - currentTime));

                            if (minDelta == Unset || minDelta > delta)
                            {
                                minDelta = delta;
                            }
                        }
                    }

                    if (minDelta != Unset)
                    {
                        // Waits at most minDelta milliseconds or until a pulse from Add, Stop or a
                        // resume; with no active items only a pulse ends the wait.
                        _Condition.Halt(minDelta);
                    }
                    else
                    {
                        _Condition.Halt();
                    }

                    // Stop may have ended the wait; the promise is resolved here because this exit
                    // leaves from inside the lock.
                    if (!_Active)
                    {
                        _Exited.Resolve(null);
                        return;
                    }

                    // Time is read again because the wait may have ended at any point up to
                    // minDelta.
                    currentTime = GetCurrentTime();

                    itemRemoveTimeoutKeyList.Clear();
                    itemRemoveTimeoutList.Clear();
                    foreach (var key in _ScheduledItems.Keys)
                    {
                        if (_ScheduledItems.TryGetValue(key, out item) && item != null && !item.Suspended)
                        {
                            var firstInvocation = item.InvocationCount == 0;
                            var hasCountLimit = item.InvocationCountLimit != Unset;
                            // Counts checked for this invocation and the next: with a limit of 3
                            // and 2 done, this one is allowed but no further one.
                            var defaultCountValid = !hasCountLimit || item.InvocationCountLimit > item.InvocationCount;
                            var defaultCountValidAfterNextInvocation = !hasCountLimit || item.InvocationCountLimit > item.InvocationCount + 1;
                            var hasLifetimeLimit = item.InvocationLifetimeLimit != Unset;
                            // Elapsed lifetime runs from the first invocation minus time spent
                            // suspended; before the first invocation it counts as valid.
                            var defaultTimeValid = !hasLifetimeLimit || firstInvocation || (currentTime - item.OriginalInvocationTime - item.TotalSuspendedDuration < item.InvocationLifetimeLimit);

                            // An item over a limit is removed this pass; only a lifetime overrun
                            // also queues the TimeoutCallback, a reached count does not.
                            if (!defaultCountValid || !defaultTimeValid)
                            {
                                itemRemoveInvalidList.Add(item);
                                item.LastDefaultInvocationOccurred = true;
                                if (!defaultTimeValid)
                                {
                                    itemRemoveTimeoutList.Add(item);
                                }
                            }
                            else if (item.NextInvocationTime <= currentTime)
                            {
                                itemRemoveTimeoutKeyList.Add(item);
                                if (firstInvocation)
                                {
                                    item.OriginalInvocationTime = currentTime;
                                }
                                // The backoff is applied before the next time is computed.
                                // Example: interval 100 with multiplier 1.5 gives 150; a
                                // multiplier of 1 keeps it fixed.
                                item.Interval = (int)MathAssistant.Floor(item.Interval * item.IntervalBackoffMultiplier);
                                item.InvocationCount++;

                                // Checks whether another interval still fits in the lifetime.
                                // Example: first call at 1000, limit 5000, interval 2000: at 3500
                                // elapsed 2500 is not over 3000, so next is 5500; at 5500 elapsed
                                // 4500 is over 3000, so this is the last default call, next
                                // becomes 6001, and there the lifetime check fails and the timeout
                                // callback runs.
                                var timeValidPostponed = !hasLifetimeLimit || !((currentTime - item.OriginalInvocationTime - item.TotalSuspendedDuration) > (item.InvocationLifetimeLimit - item.Interval));
                                if (timeValidPostponed && defaultCountValidAfterNextInvocation)
                                {
                                    item.NextInvocationTime = currentTime + item.Interval;
                                }
                                else if (!timeValidPostponed)
                                {
                                    item.LastDefaultInvocationOccurred = true;
                                    item.NextInvocationTime = item.OriginalInvocationTime + item.InvocationLifetimeLimit + 1;    // will be removed as timeout below, but will prevent multiple invokes
                                }
                                else if (!defaultCountValidAfterNextInvocation)
                                {
                                    // The count limit is reached by this invocation: the callback
                                    // still runs this pass, and the item is removed with no
                                    // timeout callback.
                                    itemRemoveInvalidList.Add(item);
                                    item.LastDefaultInvocationOccurred = true;
                                }
                            }
                        }
                    }

                    // Removal happens after the loop over keys, since changing a Dictionary while
                    // enumerating it throws.
                    foreach (var removeItem in itemRemoveInvalidList)
                    {
                        Remove(removeItem);
                    }
                    itemRemoveInvalidList.Clear();
                }

                // Set before dispatching so each finishing default callback counts down toward
                // zero.
                _CallbackCounter = itemRemoveTimeoutKeyList.Count;

                foreach (var removeItem in itemRemoveTimeoutKeyList)
                {
                    if (removeItem != null)
                    {
                        var callback = removeItem.DefaultCallback;
                        removeItem.LastInvocationTime = currentTime;
                        ExecuteCallback(callback, removeItem, true);
                        if (removeItem.RecordDetailedInvocationTimes)
                        {
                            // Snapshots are keyed by the already incremented count, so the first
                            // invocation is stored under 1.
                            removeItem.SetInvocationTime(removeItem.InvocationCount, currentTime);
                        }
                    }
                }
                itemRemoveTimeoutKeyList.Clear();

                foreach (var removeItem in itemRemoveTimeoutList)
                {
                    if (removeItem != null)
                    {
                        var callback = removeItem.TimeoutCallback;
                        // Timeout callbacks pass false, so they are not counted and the loop does
                        // not wait for them.
                        ExecuteCallback(callback, removeItem, false);
                    }
                }
                itemRemoveTimeoutList.Clear();

                lock (_CallbackCondition)
                {
                    // Checked under the lock the callbacks count down with, so a count that
                    // already reached 0 is not waited on and a final pulse cannot slip in unseen.
                    if (_CallbackCounter > 0)
                    {
                        _CallbackCondition.Halt();
                    }
                }

                thread.LoopEnd();
            }

            // Reached when the while check sees _Active cleared between passes.
            _Exited.Resolve(null);
        }

        private void ExecuteCallback(Action1<ScheduledItem> callback, ScheduledItem item, bool pulse)
        {
            if (callback != null)
            {
                // The callback runs through ManagedThread.Dispatch rather than inline; exceptions
                // are logged so the count-down below still happens.
                ManagedThread.Dispatch(() =>
                {
                    try
                    {
                        callback(item);
                    }
                    catch (Exception exception)
                    {
                        _log.Error("Scheduled callback threw unexpected exception.", exception);
                    }

                    if (pulse)
                    {
                        lock (_CallbackCondition)
                        {
                            var count = --_CallbackCounter;
                            if (count <= 0)
                            {
                                _CallbackCondition.Pulse();
                            }
                        }
                    }
                });
            }
            else if (pulse)
            {
                // A missing callback still counts down, so the loop is not left waiting for it.
                lock (_CallbackCondition)
                {
                    var count = --_CallbackCounter;
                    if (count <= 0)
                    {
                        _CallbackCondition.Pulse();
                    }
                }
            }
        }

        /// <summary>
        /// Gets the current IceLink time in milliseconds.
        /// </summary>
        /// <returns>The current time.</returns>
        public static long GetCurrentTime()
        {
            // Milliseconds since the Unix epoch; all due times and suspend accounting use this
            // clock.
            return UnixTimestamp.UtcNowMillis;
        }
    }
}
