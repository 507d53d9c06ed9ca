/*
 * Tracks outstanding ICE request transactions so that responses can be matched to them and all of
 * a caller's transactions can be cancelled together. Retransmitted requests are kept as scheduled
 * items, which are also handed to the shared scheduler; requests sent once are kept as bare send
 * arguments. Each kind is indexed twice, by transaction key and by the string form of the caller's
 * hash code, and every dictionary access happens under the lock object passed in. Static helpers
 * turn a matched response into an instantaneous round trip time and fold it into a smoothed value.
 */
using VALMEBEX.IceLink.Stun;
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.Ice
{
    internal class TransactionManager
    {
        static ILog _Log = Log.GetLogger(typeof(TransactionManager));
        /// <summary>
        /// Started through Start(); items are added in AddTransaction(ScheduledItem, ...) and
        /// removed by both Remove overloads that take a caller.
        /// </summary>
        Scheduler _Scheduler;
        /// <summary>
        /// Keys here are the Base64 form of the message transaction id, as computed in
        /// AddTransaction(ScheduledItem, ...).
        /// </summary>
        Dictionary<string, ScheduledItem> _ScheduledItemsByTransactionKey = new Dictionary<string, ScheduledItem>();
        /// <summary>
        /// Callers are grouped by the string of their hash code, so two callers whose GetHashCode
        /// values are equal share one list.
        /// </summary>
        Dictionary<string, List<ScheduledItem>> _ScheduledItemsByCallerHash = new Dictionary<string, List<ScheduledItem>>();
        /// <summary>
        /// Keys here are whatever string the caller passed to AddTransaction(SendMessageArgs, ...);
        /// they are not derived from the message.
        /// </summary>
        Dictionary<string, SendMessageArgs> _SendMessageArgsByTransactionKey = new Dictionary<string, SendMessageArgs>();
        Dictionary<string, List<SendMessageArgs>> _SendMessageArgsByCallerHash = new Dictionary<string, List<SendMessageArgs>>();
        /// <summary>
        /// Supplied from outside, so the owner can hold the same lock around its own work; Start
        /// and the scheduler add in AddTransaction run outside it.
        /// </summary>
        object _Lock;

        public TransactionManager(object lockObject, Scheduler scheduler)
        {
            _Lock = lockObject; 
            _Scheduler = scheduler;
        }

        public void Start()
        {
            _Scheduler.Start();
        }

        /// <summary>
        /// caller must be non-null, since its hash code is taken first. The entry is removed from
        /// both per-caller lists and both key maps, and a caller's list entry is dropped once it is
        /// empty or null.
        /// </summary>
        public void Remove(string transactionId, object caller)
        {
            lock (_Lock)
            {
                List<ScheduledItem> scheduledItemList = null;
                List<SendMessageArgs> sendMessageArgsList = null;
                var callerHash = caller.GetHashCode().ToString();

                if(_ScheduledItemsByCallerHash.TryGetValue(callerHash, out scheduledItemList))
                {
                    if(scheduledItemList != null)
                    {
                        ScheduledItem item = null;

                        // The item is found through the key map and then removed from this
                        // caller's list; List.Remove does nothing if it is not in that list, but
                        // the scheduler removal still happens.
                        if(_ScheduledItemsByTransactionKey.TryGetValue(transactionId, out item))
                        {
                            scheduledItemList.Remove(item);
                            _Scheduler.Remove(item);
                        }

                        if(scheduledItemList.Count < 1)
                        {
                            _ScheduledItemsByCallerHash.Remove(callerHash);
                        }
                    }
                    else
                    {
                        _ScheduledItemsByCallerHash.Remove(callerHash);
                    }
                }

                if(_SendMessageArgsByCallerHash.TryGetValue(callerHash, out sendMessageArgsList))
                {
                    if(sendMessageArgsList != null)
                    {
                        SendMessageArgs args = null;

                        if(_SendMessageArgsByTransactionKey.TryGetValue(transactionId, out args))
                        {
                            sendMessageArgsList.Remove(args);
                        }
                        if(sendMessageArgsList.Count < 1)
                        {
                            _SendMessageArgsByCallerHash.Remove(callerHash);
                        }
                    }
                    else
                    {
                        _SendMessageArgsByCallerHash.Remove(callerHash);
                    }
                }

                // The key maps are cleared last because the lookups above need them; these
                // removals run even when the caller had no lists.
                _ScheduledItemsByTransactionKey.Remove(transactionId);
                _SendMessageArgsByTransactionKey.Remove(transactionId);
            }
        }

        /// <summary>
        /// Rebuilds the key the same way AddTransaction(ScheduledItem, ...) does, so the entry can
        /// be found. A null item, caller, state, message or transaction id means nothing is
        /// removed.
        /// </summary>
        public void Remove(ScheduledItem item, object caller)
        {
            if(item != null && caller != null)
            {
                // State must be a SendMessageArgs or null; any other type throws
                // InvalidCastException.
                var args = (SendMessageArgs)item.State;
                var message = (args == null) ? null : args.Message;
                var transactionID = (message == null) ? null : message.TransactionId;

                if(transactionID != null)
                {
                    var key = Base64.EncodeBuffer(transactionID);
                    Remove(key, caller);
                }
            }
        }

        /// <summary>
        /// Scheduled items are searched first, then fire-and-forget arguments. Returns true
        /// whenever the key matches, even if OnResponse is null, and it never removes the
        /// transaction; removing it is left to the caller.
        /// </summary>
        public bool TryTriggerOnResponse(string key, SendRequestSuccessArgs successArgs)
        {
            ScheduledItem scheduledItem = null;
            SendMessageArgs messageArgs = null;

            lock (_Lock)
            {
                _ScheduledItemsByTransactionKey.TryGetValue(key, out scheduledItem);
                if(scheduledItem != null)
                {
                    messageArgs = (SendMessageArgs)scheduledItem.State;
                }
                if(messageArgs == null)
                {
                    _SendMessageArgsByTransactionKey.TryGetValue(key, out messageArgs);
                }
            }

            // The handler is invoked after the lock is released, so it does not run while holding
            // the shared lock.
            if(messageArgs == null)
            {
                return false;
            }
            else
            {
                var onResponse = messageArgs.OnResponse;
                if(onResponse != null)
                {
                    // Item stays null for fire-and-forget transactions, while the dispatch
                    // timestamp feeds CalculateInstantaneousRttFireAndForgetTransactions.
                    successArgs.Item = scheduledItem;
                    successArgs.RequestDispatchTimestamp = messageArgs.DispatchTimestamp;
                    onResponse(successArgs);
                }
            }

            return true;
        }

        /// <summary>
        /// Cancels every transaction of the caller: each scheduled item is unscheduled and its key
        /// entry dropped, then both lists are emptied and their caller entries removed. Each item's
        /// state must hold a non-null message.
        /// </summary>
        public void Remove(object caller)
        {
            List<ScheduledItem> scheduledItemList = null;
            List<SendMessageArgs> sendMessageArgsList = null;

            lock (_Lock)
            {
                var callerHash = caller.GetHashCode().ToString();

                if(_ScheduledItemsByCallerHash.TryGetValue(callerHash, out scheduledItemList))
                {
                    if(scheduledItemList != null)
                    {
                        foreach(var item in scheduledItemList)
                        {
                            _Scheduler.Remove(item);
                            
                            var args = (SendMessageArgs)item.State;
                            var key = Base64.EncodeBuffer(args.Message.TransactionId);
                            _ScheduledItemsByTransactionKey.Remove(key);
                        }
                    }
                    // Clearing empties the list for anyone still holding a reference to it before
                    // the entry is removed below.
                    scheduledItemList.Clear();                  
                }
                if(_SendMessageArgsByCallerHash.TryGetValue(callerHash, out sendMessageArgsList))
                {
                    if(sendMessageArgsList != null)
                    {
                        foreach(var args in sendMessageArgsList)
                        {
                            var key = Base64.EncodeBuffer(args.Message.TransactionId);
                            _SendMessageArgsByTransactionKey.Remove(key);
                        }
                    }
                    sendMessageArgsList.Clear();
                }

                _ScheduledItemsByCallerHash.Remove(callerHash);
                _SendMessageArgsByCallerHash.Remove(callerHash);
            }
        }

        /// <summary>
        /// True while either kind of transaction list for the caller is non-empty.
        /// </summary>
        public bool HasActiveTransactions(object caller)
        {
            lock (_Lock)
            {
                var callerHash = caller.GetHashCode().ToString();

                List<ScheduledItem> scheduledItemList = null;
                if(_ScheduledItemsByCallerHash.TryGetValue(callerHash, out scheduledItemList))
                {
                    if(scheduledItemList.Count > 0)
                    {
                        return true;
                    }
                }

                List<SendMessageArgs> sendMessageArgsList = null;
                if(_SendMessageArgsByCallerHash.TryGetValue(callerHash, out sendMessageArgsList))
                {
                    if(sendMessageArgsList.Count > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a copy that can be walked without the lock; returns null rather than an empty
        /// array when there is nothing scheduled.
        /// </summary>
        public ScheduledItem[]ScheduledItemsForCaller(object caller)
        {
            lock (_Lock)
            {
                var callerHash = caller.GetHashCode().ToString();

                List<ScheduledItem> list = null;
                _ScheduledItemsByCallerHash.TryGetValue(callerHash, out list);
                if(list != null && list.Count > 0)
                {
                    return list.ToArray();
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike ScheduledItemsForCaller, an existing but empty list yields an empty array; null
        /// comes back only when the caller has no entry.
        /// </summary>
        public SendMessageArgs[] SendMessageArgsForCaller(object caller)
        {
            lock(_Lock)
            {
                var callerHash = caller.GetHashCode().ToString();

                List<SendMessageArgs> list = null;
                if(_SendMessageArgsByCallerHash.TryGetValue(callerHash, out list))
                {
                    if(list != null)
                    {
                        return list.ToArray();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Registers a transaction that is not scheduled for retransmission. A repeated key
        /// overwrites the map entry, while the caller list keeps both arguments. Returns the key
        /// unchanged.
        /// </summary>
        internal string AddTransaction(SendMessageArgs args, object caller, string transactionKey)
        {
            var callerHash = caller.GetHashCode().ToString();

            List<SendMessageArgs> sendMessageArgsList = null;

            lock (_Lock)
            {
                if(_SendMessageArgsByCallerHash.TryGetValue(callerHash, out sendMessageArgsList))
                {
                    sendMessageArgsList.Add(args);
                }
                else
                {
                    _SendMessageArgsByCallerHash[callerHash] = new List<SendMessageArgs> { args };
                }

                _SendMessageArgsByTransactionKey[transactionKey] = args;
            }

            return transactionKey;
        }

        /// <summary>
        /// The key is the Base64 of the transaction id, so TryTriggerOnResponse and
        /// Remove(ScheduledItem, ...) must encode the response's id the same way to find it.
        /// </summary>
        internal string AddTransaction(ScheduledItem item, object caller)
        {
            var args = (SendMessageArgs)item.State;
            var key = Base64.EncodeBuffer(args.Message.TransactionId);
            var callerHash = caller.GetHashCode().ToString();

            List<ScheduledItem> scheduledItemList = null;

            lock (_Lock)
            {
                if (_ScheduledItemsByCallerHash.TryGetValue(callerHash, out scheduledItemList))
                {
                    scheduledItemList.Add(item);
                }
                else
                {
                    _ScheduledItemsByCallerHash[callerHash] = new List<ScheduledItem> { item };
                }

                _ScheduledItemsByTransactionKey[key] = item;
            }

            // The item is added to the scheduler only after it is indexed, and outside the lock.
            _Scheduler.Add(item);

            return key;
        }

        /// <summary>
        /// The weight given to the previous smoothed value; each new sample gets the remaining 0.2.
        /// </summary>
        static float _RttSmoothingFactor = 0.8f;

        /// <summary>
        /// -1 means no smoothed value yet, so the first sample is taken as is. For example, a
        /// current value of 100 and a sample of 200 give roughly 80 + 40 = 120, and the int cast
        /// then truncates any fraction.
        /// </summary>
        internal static int CalculateSmoothedRtt(int instantaneousRtt, int currentSmoothedRtt)
        {
            if(currentSmoothedRtt == -1)
            {
                currentSmoothedRtt = instantaneousRtt;
            }

            var smoothedRtt = (int)((currentSmoothedRtt * _RttSmoothingFactor) + (instantaneousRtt * (1 - _RttSmoothingFactor)));
            return smoothedRtt;
        }

        /// <summary>
        /// Either path returns -1 when no round trip time can be measured.
        /// </summary>
        internal static int CalculateInstantaneousRtt(bool fireAndForget, SendRequestSuccessArgs args, bool useRequestVersions, long currentTime)
        {
            if(fireAndForget)
            {
                return CalculateInstantaneousRttFireAndForgetTransactions(args, currentTime);
            }
            else
            {
                return CalculateInstantaneousRttReliableTransactions(args, useRequestVersions, currentTime);
            }
        }

        /// <summary>
        /// With request versions, the response's transmit counter selects the recorded send time of
        /// the attempt it answers. That is possible only if the item records detailed invocation
        /// times. Without versions, the last invocation time is used.
        /// </summary>
        private static int CalculateInstantaneousRttReliableTransactions(SendRequestSuccessArgs args, bool useRequestVersions, long currentTime)
        {
            var item = args.Item;
            var transmitCounter = args.Response.GetTransactionTransmitCounter();
            var departureTime = ScheduledItem.Unset;
            var foundTime = false;

            if(transmitCounter != null && useRequestVersions)
            {                
                // This ties the measurement to the attempt that was actually answered, not to a
                // later retransmission.
                var requestAttempt = transmitCounter.NumRequests;
                if(item.RecordDetailedInvocationTimes)
                {
                    try
                    {
                        departureTime = item.GetInvocationTime(requestAttempt);
                    }
                    catch(Exception ex)
                    {
                            _Log.Error(string.Format(
                                "Could not obtain transaction execution time for scheduled item {0} attempt {1}: " +
                                " {2}.", item.Id, requestAttempt.ToString(), ex.ToString()));
                        // A failed lookup is logged and treated as unset, so the method falls
                        // through to -1.
                        departureTime = ScheduledItem.Unset;
                    }

                    if(departureTime != ScheduledItem.Unset)
                    {
                        foundTime = true;
                    }
                }
            }  
            else if(!useRequestVersions)
            {
                // foundTime is set even when LastInvocationTime is unset; that case reaches the
                // error log below.
                foundTime = true;
                departureTime = item.LastInvocationTime;
            }

            if(foundTime)
            {
                if(departureTime != ScheduledItem.Unset)
                {
                    var totalTime = currentTime - departureTime;

                    // An elapsed time of zero or less returns -1 here, whereas the fire-and-forget
                    // path accepts zero.
                    if(totalTime > 0)
                    {
                        return (int)totalTime;
                    }
                }
                else
                {
                    _Log.Error("ICE Transaction Manager: departure time is not set for a ScheduledItem. Cannot calculate round trip time for a candidate pair.");
                }
            }

            return -1;
        }

        /// <summary>
        /// Uses the dispatch timestamp that TryTriggerOnResponse copied from the send arguments, in
        /// the same units as currentTime. For example, 1000 and a current time of 1045 give 45.
        /// </summary>
        private static int CalculateInstantaneousRttFireAndForgetTransactions(SendRequestSuccessArgs args, long currentTime)
        {
            var departureTime = args.RequestDispatchTimestamp;

            // A timestamp of zero or less is treated as never set.
            if(departureTime > 0)
            {
                var totalTime = currentTime - departureTime;

                if(totalTime >= 0)
                {
                    return (int)totalTime;
                }
                else
                {
                    _Log.Error("ICE Transaction Manager: invalid round trip time. Cannot calculate round trip time for a candidate pair.");
                }
            }
            else
            {
                _Log.Error("ICE Transaction Manager: departure time is not set for SendMessageArgs. Cannot calculate round trip time for a candidate pair.");
            }

            return -1;
        }
    }
}
