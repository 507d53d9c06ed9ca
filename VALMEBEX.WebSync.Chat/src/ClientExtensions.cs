/*
 * Adds chat Join and Leave to the WebSync client on top of its bind, subscribe, unsubscribe and
 * unbind requests. A join binds the user ID and nickname as records and subscribes in one batch.
 * Once both replies arrive, it builds a per-channel map of users and their clients from the
 * subscriber list. Subscriber-change callbacks then keep that map current and turn client changes
 * into user join and leave events. Leave reverses the two steps in one batch, and every user
 * callback goes through one helper that sends its exceptions to the client's unhandled-exception
 * path.
 */
using System;
using System.Collections.Generic;
using VALMEBEX.WebSync.Subscribers;

// The clients of one user on one channel: client ID (as a string) to that client's bound records.
using ClientSet = System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, VALMEBEX.WebSync.Record>>;

namespace VALMEBEX.WebSync.Chat
{
    /// <summary>
    /// Adds Join and Leave to the WebSync client. A chat user is a client that has bound its user ID
    /// and nickname as records; a join binds them and subscribes to the channels with the
    /// subscriber list, in one batch, and a leave unsubscribes and unbinds them.
    /// </summary>
    public static class ClientExtensions
    {
        #region Fields

        /// <summary>
        /// The keys of the records that carry a chat user's ID and nickname.
        /// </summary>
        private const string UserIdKey = "fm.chat.userId";
        /// <summary>
        /// Other clients are recognised as chat users only by records under these exact keys,
        /// through GetRecordString.
        /// </summary>
        private const string UserNicknameKey = "fm.chat.userNickname";

        #endregion

        #region Join

        /// <summary>
        /// Joins one or more chat channels: binds the user ID and nickname, then subscribes to the
        /// channels, both in one request. This may only be called when the client is connected.
        /// </summary>
        /// <param name="client">The WebSync client.</param>
        /// <param name="joinArgs">The join arguments.</param>
        /// <returns>The WebSync client.</returns>
        public static Client Join(this Client client, JoinArgs joinArgs)
        {
            // Collects whether the bind and the subscribe succeeded and their reply arguments, for
            // RaiseJoinResult to read once both have answered.
            JoinState state = new JoinState();
            // These two flags are captured by the reply callbacks and the answered delegate, so
            // the join result waits until both requests have replied.
            bool bindAnswered = false;
            bool subscribeAnswered = false;
            // Channel to user ID to the user's clients, kept from the subscribe reply and then
            // from the subscriber changes.
            Dictionary<string, Dictionary<string, ClientSet>> users = new Dictionary<string, Dictionary<string, ClientSet>>();

            // The join result is raised once both steps have answered. A rebind and a resubscribe
            // after a reconnect answer again, and are reported as a rejoin.
            Action<bool> answered = delegate(bool rejoin)
            {
                // Once set, Rejoin stays true on the join arguments for every later result, since
                // nothing here sets it back to false.
                if (rejoin)
                {
                    joinArgs.Rejoin = true;
                }
                if (bindAnswered && subscribeAnswered)
                {
                    // The flags are cleared before raising, so a later rebind and resubscribe pair
                    // raises the result again rather than firing on only one of them.
                    bindAnswered = false;
                    subscribeAnswered = false;
                    RaiseJoinResult(client, joinArgs, state, users);
                }
            };

            // Both values are stored as serialized strings, the same form GetRecordString
            // deserializes when reading any client's records.
            BindArgs bindArgs = new BindArgs(new Record[]
            {
                new Record(UserIdKey, VALMEBEX.Serializer.SerializeString(joinArgs.UserId)),
                new Record(UserNicknameKey, VALMEBEX.Serializer.SerializeString(joinArgs.UserNickname))
            })
            {
                // Both requests take the same URL, timeout and synchronous setting from the join
                // arguments, so they travel together in the batch.
                RequestUrl = joinArgs.RequestUrl,
                RequestTimeout = joinArgs.RequestTimeout,
                Synchronous = joinArgs.Synchronous,
                OnSuccess = delegate(BindSuccessArgs e) { state.UpdateBindSuccess(e); bindAnswered = true; answered(e.IsRebind); },
                OnFailure = delegate(BindFailureArgs e) { state.UpdateBindFailure(e); bindAnswered = true; answered(e.IsRebind); }
            };

            // Only the subscribe carries the tag, dynamic properties and extensions of the join,
            // and its receive callback passes published data on as chat messages.
            SubscribeArgs subscribeArgs = new SubscribeArgs(joinArgs.Channels, joinArgs.Tag)
            {
                RequestUrl = joinArgs.RequestUrl,
                RequestTimeout = joinArgs.RequestTimeout,
                Synchronous = joinArgs.Synchronous,
                DynamicProperties = joinArgs.DynamicProperties,
                OnSuccess = delegate(SubscribeSuccessArgs e) { state.UpdateSubscribeSuccess(e); subscribeAnswered = true; answered(e.IsResubscribe); },
                OnFailure = delegate(SubscribeFailureArgs e) { state.UpdateSubscribeFailure(e); subscribeAnswered = true; answered(e.IsResubscribe); },
                OnReceive = delegate(SubscribeReceiveArgs e) { RaiseJoinReceive(joinArgs, e, users); }
            };
            // The join arguments' extensions are copied onto the subscribe request only, not onto
            // the bind request.
            subscribeArgs.CopyExtensions(joinArgs);
            // These subscriber-change handlers share the users map with the subscribe reply, so
            // other clients arriving or leaving later update the same map.
            subscribeArgs.SetOnClientSubscribe(delegate(ClientSubscribeArgs e) { UserClientJoined(joinArgs, e, users); });
            subscribeArgs.SetOnClientUnsubscribe(delegate(ClientUnsubscribeArgs e) { UserClientLeft(joinArgs, e, users); });

            // The records must be bound before the subscribe is handled, so the other clients see
            // this user in the subscriber change. A bad channel list is refused by Subscribe.
            client.StartBatch();
            // The try/finally makes sure the batch is always ended, even if Bind or Subscribe
            // throws, for example when Subscribe refuses the channel list.
            try
            {
                client.Bind(bindArgs);
                client.Subscribe(subscribeArgs);
            }
            finally
            {
                client.EndBatch();
            }
            // Returning the client lets calls be chained.
            return client;
        }

        /// <summary>
        /// Runs once both join steps have answered. On success it rebuilds the users map from the
        /// subscriber list and raises OnSuccess with the users already present. Otherwise it raises
        /// OnFailure. It always finishes with OnComplete.
        /// </summary>
        private static void RaiseJoinResult(Client client, JoinArgs joinArgs, JoinState state, Dictionary<string, Dictionary<string, ClientSet>> users)
        {
            // Read before any callback runs, so the args of this result all carry the same rejoin
            // value.
            bool isRejoin = joinArgs.Rejoin;
            BaseOutputArgs result;
            Dictionary<string, SubscribedClient[]> subscribedClients = null;
            Exception exception = null;
            // The subscriber list is only read when both steps succeeded. If either failed,
            // subscribedClients stays null and the failure branch runs.
            if (state.BindSuccess && state.SubscribeSuccess)
            {
                try
                {
                    subscribedClients = state.SubscribeSuccessArgs.GetSubscribedClients();
                }
                catch (Exception ex)
                {
                    // The server sent no subscriber list, so the users cannot be followed.
                    exception = ex;
                }
            }
            if (subscribedClients != null)
            {
                SubscribeSuccessArgs e = state.SubscribeSuccessArgs;
                List<ChatUser> joinedUsers = new List<ChatUser>();
                lock (users)
                {
                    // Clearing first means a resubscribe after a reconnect starts from the fresh
                    // subscriber list and keeps no users from before.
                    users.Clear();
                    foreach (string channel in e.Channels)
                    {
                        // Every subscribed channel gets an entry, even one with no other chat
                        // users, so later subscriber changes and this client's own entry find it.
                        users[channel] = new Dictionary<string, ClientSet>();
                        SubscribedClient[] channelClients;
                        // A channel that is missing from the list, or whose entry is null, stays
                        // empty.
                        if (subscribedClients.TryGetValue(channel, out channelClients) && channelClients != null)
                        {
                            foreach (SubscribedClient subscribedClient in channelClients)
                            {
                                // This client is left out here so it is not reported among the
                                // users already present; it is added back below.
                                if (subscribedClient.ClientId != client.ClientId)
                                {
                                    AddClient(users[channel], subscribedClient);
                                }
                            }
                        }
                    }
                    // The users already there: each once, with all of its clients on these channels.
                    Dictionary<string, ClientSet> allUsers = new Dictionary<string, ClientSet>();
                    // Merges the channels by user ID. For example, user u1 with client A on
                    // channel x and clients A and B on channel y ends up as u1 with {A, B}, so u1
                    // is reported once.
                    foreach (Dictionary<string, ClientSet> channelUsers in users.Values)
                    {
                        foreach (KeyValuePair<string, ClientSet> user in channelUsers)
                        {
                            if (!allUsers.ContainsKey(user.Key))
                            {
                                allUsers[user.Key] = new ClientSet();
                            }
                            foreach (KeyValuePair<string, Dictionary<string, Record>> userClient in user.Value)
                            {
                                allUsers[user.Key][userClient.Key] = userClient.Value;
                            }
                        }
                    }
                    // One ChatUser is made per user, from whichever client the enumeration yields
                    // first. The break stops after it, and the full client set still goes to that
                    // user.
                    foreach (ClientSet clientSet in allUsers.Values)
                    {
                        foreach (KeyValuePair<string, Dictionary<string, Record>> userClient in clientSet)
                        {
                            joinedUsers.Add(CreateUser(ParseAssistant.ParseGuidValue(userClient.Key), userClient.Value, clientSet));
                            break;
                        }
                    }
                    // This client counts too, so another client of the same user is no new user.
                    foreach (Dictionary<string, ClientSet> channelUsers in users.Values)
                    {
                        // Added after joinedUsers is built. The user ID record of this client then
                        // makes a later client of the same user on these channels a second client,
                        // not a new user.
                        AddClient(channelUsers, new SubscribedClient(client.ClientId, client.GetBoundRecords()));
                    }
                }
                JoinSuccessArgs successArgs = new JoinSuccessArgs
                {
                    _Channels = e.Channels,
                    _UserId = joinArgs.UserId,
                    _UserNickname = joinArgs.UserNickname,
                    _Users = joinedUsers.ToArray(),
                    _IsRejoin = isRejoin,
                    Client = client,
                    Timestamp = e.Timestamp,
                    DynamicProperties = joinArgs.DynamicProperties
                };
                // Extensions of the subscribe reply are carried into the join success arguments.
                successArgs.CopyExtensions(e);
                Raise(client, joinArgs.OnSuccess, successArgs, "Client -> Join -> OnSuccess");
                result = successArgs;
            }
            else
            {
                // When reading the subscriber list threw, the subscribe success arguments are kept
                // for the timestamp and extensions, together with that exception.
                BaseOutputArgs e = state.SubscribeSuccessArgs;
                if (exception == null)
                {
                    // If the bind succeeded, the subscribe is the step that failed. Otherwise the
                    // bind failure is reported, even when the subscribe failed as well.
                    BaseFailureArgs failure = (state.BindSuccess ? (BaseFailureArgs)state.SubscribeFailureArgs : state.BindFailureArgs);
                    exception = failure.Exception;
                    e = failure;
                }
                // Channels come from the join request here, not from a reply, since a failed
                // subscribe may give none.
                JoinFailureArgs failureArgs = new JoinFailureArgs
                {
                    _Channels = joinArgs.Channels,
                    _UserId = joinArgs.UserId,
                    _UserNickname = joinArgs.UserNickname,
                    _IsRejoin = isRejoin,
                    Exception = exception,
                    Client = client,
                    Timestamp = e.Timestamp,
                    DynamicProperties = joinArgs.DynamicProperties
                };
                failureArgs.CopyExtensions(e);
                Raise(client, joinArgs.OnFailure, failureArgs, "Client -> Join -> OnFailure");
                result = failureArgs;
            }
            // OnComplete follows either outcome and takes the timestamp and extensions of
            // whichever result was raised.
            JoinCompleteArgs completeArgs = new JoinCompleteArgs
            {
                _IsRejoin = isRejoin,
                Client = client,
                Timestamp = result.Timestamp,
                DynamicProperties = joinArgs.DynamicProperties
            };
            completeArgs.CopyExtensions(result);
            Raise(client, joinArgs.OnComplete, completeArgs, "Client -> Join -> OnComplete");
        }

        /// <summary>
        /// Turns a publication on a joined channel into a chat receive event and attaches the
        /// publishing user, looked up in the users map by the user ID in the publisher's records.
        /// </summary>
        private static void RaiseJoinReceive(JoinArgs joinArgs, SubscribeReceiveArgs e, Dictionary<string, Dictionary<string, ClientSet>> users)
        {
            ChatUser publishingUser = null;
            PublishingClient publishingClient = e.PublishingClient;
            // A publication without a publishing client ID gets no publishing user.
            if (publishingClient != null && publishingClient.ClientId.HasValue)
            {
                ClientSet clientSet = null;
                lock (users)
                {
                    Dictionary<string, ClientSet> channelUsers;
                    string userId = GetRecordString(publishingClient.BoundRecords, UserIdKey);
                    if (userId != null && users.TryGetValue(e.Channel, out channelUsers) && channelUsers.TryGetValue(userId, out clientSet))
                    {
                        // The client set is copied inside the lock, so the ChatUser is built from
                        // a snapshot that later subscriber changes cannot alter.
                        clientSet = new ClientSet(clientSet);
                    }
                }
                // When the publisher is not a known chat user on this channel, clientSet is still
                // null, and CreateUser gives the user a set holding only the publishing client.
                publishingUser = CreateUser(publishingClient.ClientId.Value, publishingClient.BoundRecords, clientSet);
            }
            JoinReceiveArgs args = new JoinReceiveArgs(e.Channel, e.DataJson, e.DataBytes, e.ConnectionType, e.ReconnectAfter)
            {
                _UserId = joinArgs.UserId,
                _UserNickname = joinArgs.UserNickname,
                _PublishingUser = publishingUser,
                Client = e.Client,
                Timestamp = e.Timestamp,
                DynamicProperties = e.DynamicProperties
            };
            args.CopyExtensions(e);
            Raise(e.Client, joinArgs.OnReceive, args, "Client -> Join -> OnReceive");
            // Copies a ReconnectAfter value set by the chat handler back onto the subscribe
            // receive arguments, so the change reaches the subscribe layer.
            e.ReconnectAfter = args.ReconnectAfter;
        }

        /// <summary>
        /// Handles another client subscribing to a joined channel. It records the client under its
        /// user and raises OnUserJoin for the user's first client on that channel. OnUserClientJoin
        /// is raised for every newly seen client.
        /// </summary>
        private static void UserClientJoined(JoinArgs joinArgs, ClientSubscribeArgs e, Dictionary<string, Dictionary<string, ClientSet>> users)
        {
            SubscribedClient subscribedClient = e.SubscribedClient;
            string userId = GetRecordString(subscribedClient.BoundRecords, UserIdKey);
            if (userId == null)
            {
                // Not a chat user.
                return;
            }
            bool firstClient;
            ClientSet clientSet;
            lock (users)
            {
                Dictionary<string, ClientSet> channelUsers;
                // A channel not yet in the map gets an entry here, so the change is not lost.
                if (!users.TryGetValue(e.Channel, out channelUsers))
                {
                    channelUsers = new Dictionary<string, ClientSet>();
                    users[e.Channel] = channelUsers;
                }
                // Decided before AddClient runs. Once the client is added, the user always exists
                // on the channel.
                firstClient = !channelUsers.ContainsKey(userId);
                if (!firstClient && channelUsers[userId].ContainsKey(subscribedClient.ClientId.ToString()))
                {
                    // Already known from the subscribe reply.
                    return;
                }
                AddClient(channelUsers, subscribedClient);
                // A snapshot is taken under the lock, and the events below are raised outside the
                // lock.
                clientSet = new ClientSet(channelUsers[userId]);
            }
            ChatUser joinedUser = CreateUser(subscribedClient.ClientId, subscribedClient.BoundRecords, clientSet);
            // OnUserJoin comes before OnUserClientJoin, so handlers see the user before that
            // user's client.
            if (firstClient)
            {
                UserJoinArgs userJoinArgs = new UserJoinArgs(e.Channel, subscribedClient)
                {
                    _UserId = joinedUser.UserId,
                    _UserNickname = joinedUser.UserNickname,
                    _JoinedUser = joinedUser,
                    Client = e.Client,
                    Timestamp = e.Timestamp,
                    DynamicProperties = e.DynamicProperties
                };
                userJoinArgs.CopyExtensions(e);
                Raise(e.Client, joinArgs.OnUserJoin, userJoinArgs, "Client -> Join -> OnUserJoin");
            }
            UserClientJoinArgs userClientJoinArgs = new UserClientJoinArgs(e.Channel, subscribedClient)
            {
                _UserId = joinedUser.UserId,
                _UserNickname = joinedUser.UserNickname,
                _JoinedUser = joinedUser,
                Client = e.Client,
                Timestamp = e.Timestamp,
                DynamicProperties = e.DynamicProperties
            };
            userClientJoinArgs.CopyExtensions(e);
            Raise(e.Client, joinArgs.OnUserClientJoin, userClientJoinArgs, "Client -> Join -> OnUserClientJoin");
        }

        /// <summary>
        /// Handles a client unsubscribing from a joined channel by removing it from its user's set.
        /// OnUserClientLeave is raised, and then OnUserLeave when it was that user's last client on
        /// the channel.
        /// </summary>
        private static void UserClientLeft(JoinArgs joinArgs, ClientUnsubscribeArgs e, Dictionary<string, Dictionary<string, ClientSet>> users)
        {
            SubscribedClient unsubscribedClient = e.UnsubscribedClient;
            // The same string form of the client ID that AddClient uses as the key.
            string clientId = unsubscribedClient.ClientId.ToString();
            string userId = null;
            bool lastClient = false;
            ClientSet clientSet = null;
            Dictionary<string, Record> boundRecords = unsubscribedClient.BoundRecords;
            lock (users)
            {
                Dictionary<string, ClientSet> channelUsers;
                if (users.TryGetValue(e.Channel, out channelUsers))
                {
                    // The records of the leaving client are the ones it joined with.
                    foreach (KeyValuePair<string, ClientSet> user in channelUsers)
                    {
                        // A failed TryGetValue sets boundRecords to null. This only matters if no
                        // user matches, and then the method returns before using it.
                        if (user.Value.TryGetValue(clientId, out boundRecords))
                        {
                            userId = user.Key;
                            break;
                        }
                    }
                    if (userId != null)
                    {
                        channelUsers[userId].Remove(clientId);
                        clientSet = new ClientSet(channelUsers[userId]);
                        // Worked case: a user with clients A and B loses A, leaving a count of 1,
                        // so this is not the last client; when B then leaves, the count is 0.
                        lastClient = (clientSet.Count == 0);
                        if (lastClient)
                        {
                            // Removing the user means a later client of the same user counts as a
                            // first client again and raises OnUserJoin.
                            channelUsers.Remove(userId);
                        }
                    }
                }
            }
            if (userId == null)
            {
                // Not a chat user, or not known on this channel.
                return;
            }
            ChatUser leftUser = CreateUser(unsubscribedClient.ClientId, boundRecords, clientSet);
            UserClientLeaveArgs userClientLeaveArgs = new UserClientLeaveArgs(e.Channel, unsubscribedClient)
            {
                _UserId = leftUser.UserId,
                _UserNickname = leftUser.UserNickname,
                _LeftUser = leftUser,
                Client = e.Client,
                Timestamp = e.Timestamp,
                DynamicProperties = e.DynamicProperties
            };
            userClientLeaveArgs.CopyExtensions(e);
            Raise(e.Client, joinArgs.OnUserClientLeave, userClientLeaveArgs, "Client -> Join -> OnUserClientLeave");
            // The user-level leave comes after the client-level one, which is the reverse of the
            // join order.
            if (lastClient)
            {
                UserLeaveArgs userLeaveArgs = new UserLeaveArgs(e.Channel, unsubscribedClient)
                {
                    _UserId = leftUser.UserId,
                    _UserNickname = leftUser.UserNickname,
                    _LeftUser = leftUser,
                    Client = e.Client,
                    Timestamp = e.Timestamp,
                    DynamicProperties = e.DynamicProperties
                };
                userLeaveArgs.CopyExtensions(e);
                Raise(e.Client, joinArgs.OnUserLeave, userLeaveArgs, "Client -> Join -> OnUserLeave");
            }
        }

        #endregion

        #region Leave

        /// <summary>
        /// Leaves one or more chat channels: unsubscribes from the channels, then unbinds the user
        /// ID and nickname, both in one request. This may only be called when the client is connected.
        /// </summary>
        /// <param name="client">The WebSync client.</param>
        /// <param name="leaveArgs">The leave arguments.</param>
        /// <returns>The WebSync client.</returns>
        public static Client Leave(this Client client, LeaveArgs leaveArgs)
        {
            // Holds the unsubscribe and unbind results for RaiseLeaveResult. Unlike Join, the
            // flags are never reset, and no re-answer is tracked.
            LeaveState state = new LeaveState();
            bool unsubscribeAnswered = false;
            bool unbindAnswered = false;
            // The user ID and nickname are read before the unbind is sent, so the leave result can
            // still report them.
            Dictionary<string, Record> boundRecords = client.GetBoundRecords();
            string userId = GetRecordString(boundRecords, UserIdKey);
            string userNickname = GetRecordString(boundRecords, UserNicknameKey);

            Action answered = delegate()
            {
                if (unsubscribeAnswered && unbindAnswered)
                {
                    RaiseLeaveResult(client, leaveArgs, state, userId, userNickname);
                }
            };

            UnsubscribeArgs unsubscribeArgs = new UnsubscribeArgs(leaveArgs.Channels, leaveArgs.Tag)
            {
                RequestUrl = leaveArgs.RequestUrl,
                RequestTimeout = leaveArgs.RequestTimeout,
                Synchronous = leaveArgs.Synchronous,
                DynamicProperties = leaveArgs.DynamicProperties,
                OnSuccess = delegate(UnsubscribeSuccessArgs e) { state.UpdateUnsubscribeSuccess(e); unsubscribeAnswered = true; answered(); },
                OnFailure = delegate(UnsubscribeFailureArgs e) { state.UpdateUnsubscribeFailure(e); unsubscribeAnswered = true; answered(); }
            };
            unsubscribeArgs.CopyExtensions(leaveArgs);

            // Records are built from keys alone here, since unbinding only needs to name the keys.
            UnbindArgs unbindArgs = new UnbindArgs(new Record[] { new Record(UserIdKey), new Record(UserNicknameKey) })
            {
                RequestUrl = leaveArgs.RequestUrl,
                RequestTimeout = leaveArgs.RequestTimeout,
                Synchronous = leaveArgs.Synchronous,
                OnSuccess = delegate(UnbindSuccessArgs e) { state.UpdateUnbindSuccess(e); unbindAnswered = true; answered(); },
                OnFailure = delegate(UnbindFailureArgs e) { state.UpdateUnbindFailure(e); unbindAnswered = true; answered(); }
            };

            // The unsubscribe goes first, so the other clients still see this user's records in
            // the subscriber change. A bad channel list is refused by Unsubscribe.
            client.StartBatch();
            // The try/finally makes sure the batch is always ended, even if Unsubscribe or Unbind
            // throws.
            try
            {
                client.Unsubscribe(unsubscribeArgs);
                client.Unbind(unbindArgs);
            }
            finally
            {
                client.EndBatch();
            }
            return client;
        }

        /// <summary>
        /// Raises OnSuccess when both the unsubscribe and the unbind succeeded, and OnFailure
        /// otherwise, followed in both cases by OnComplete.
        /// </summary>
        private static void RaiseLeaveResult(Client client, LeaveArgs leaveArgs, LeaveState state, string userId, string userNickname)
        {
            BaseOutputArgs result;
            if (state.UnsubscribeSuccess && state.UnbindSuccess)
            {
                UnsubscribeSuccessArgs e = state.UnsubscribeSuccessArgs;
                LeaveSuccessArgs successArgs = new LeaveSuccessArgs
                {
                    _Channels = e.Channels,
                    _UserId = userId,
                    _UserNickname = userNickname,
                    Client = client,
                    Timestamp = e.Timestamp,
                    DynamicProperties = leaveArgs.DynamicProperties
                };
                successArgs.CopyExtensions(e);
                Raise(client, leaveArgs.OnSuccess, successArgs, "Client -> Leave -> OnSuccess");
                result = successArgs;
            }
            else
            {
                // If the unsubscribe succeeded, the unbind failed. Otherwise the unsubscribe
                // failure is reported, even when the unbind also failed.
                BaseFailureArgs e = (state.UnsubscribeSuccess ? (BaseFailureArgs)state.UnbindFailureArgs : state.UnsubscribeFailureArgs);
                LeaveFailureArgs failureArgs = new LeaveFailureArgs
                {
                    _Channels = leaveArgs.Channels,
                    _UserId = userId,
                    _UserNickname = userNickname,
                    Exception = e.Exception,
                    Client = client,
                    Timestamp = e.Timestamp,
                    DynamicProperties = leaveArgs.DynamicProperties
                };
                failureArgs.CopyExtensions(e);
                Raise(client, leaveArgs.OnFailure, failureArgs, "Client -> Leave -> OnFailure");
                result = failureArgs;
            }
            LeaveCompleteArgs completeArgs = new LeaveCompleteArgs
            {
                Client = client,
                Timestamp = result.Timestamp,
                DynamicProperties = leaveArgs.DynamicProperties
            };
            // OnComplete takes the timestamp and extensions of whichever result was raised.
            completeArgs.CopyExtensions(result);
            Raise(client, leaveArgs.OnComplete, completeArgs, "Client -> Leave -> OnComplete");
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Adds a client to its user's client set; a client without a user ID is no chat user.
        /// </summary>
        private static void AddClient(Dictionary<string, ClientSet> channelUsers, SubscribedClient subscribedClient)
        {
            string userId = GetRecordString(subscribedClient.BoundRecords, UserIdKey);
            if (userId == null)
            {
                return;
            }
            if (!channelUsers.ContainsKey(userId))
            {
                channelUsers[userId] = new ClientSet();
            }
            // Keyed by the client ID string, so adding the same client again replaces its records
            // and never counts it twice.
            channelUsers[userId][subscribedClient.ClientId.ToString()] = subscribedClient.BoundRecords;
        }

        /// <summary>
        /// Creates the chat user of a client from its bound records, with the user's clients.
        /// </summary>
        private static ChatUser CreateUser(Guid clientId, Dictionary<string, Record> boundRecords, ClientSet clientSet)
        {
            // The user ID and nickname are read from the client's own records and are null when
            // those records lack them.
            ChatUser user = new ChatUser(GetRecordString(boundRecords, UserIdKey), GetRecordString(boundRecords, UserNicknameKey), clientId, boundRecords);
            // Without a known client set, the user is given a set holding only this client.
            if (clientSet == null)
            {
                clientSet = new ClientSet();
                clientSet[clientId.ToString()] = boundRecords;
            }
            user.LoadClientSet(clientSet);
            return user;
        }

        /// <summary>
        /// Returns null when the records, the key or the record is missing. Otherwise it
        /// deserializes the record's JSON value as a string.
        /// </summary>
        private static string GetRecordString(Dictionary<string, Record> boundRecords, string key)
        {
            Record record;
            if (boundRecords == null || !boundRecords.TryGetValue(key, out record) || record == null)
            {
                return null;
            }
            return VALMEBEX.Serializer.DeserializeString(record.ValueJson);
        }

        /// <summary>
        /// Raises a callback; an exception from it goes to the client's unhandled-exception event,
        /// or is rethrown asynchronously when that does not handle it.
        /// </summary>
        private static void Raise<T>(Client client, SingleAction<T> callback, T args, string source)
        {
            // A callback left unset is skipped.
            if (callback == null)
            {
                return;
            }
            try
            {
                callback(args);
            }
            catch (Exception ex)
            {
                // Only when the client's unhandled-exception event does not handle the exception
                // is it rethrown asynchronously, tagged with the source label, so a failing
                // handler does not stop the code that called Raise.
                if (!client.RaiseUnhandledException(ex))
                {
                    AsyncException.AsyncThrow(ex, source);
                }
            }
        }

        #endregion
    }
}
