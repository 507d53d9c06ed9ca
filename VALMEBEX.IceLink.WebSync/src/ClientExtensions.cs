/*
 * Connects a WebSync chat client to an IceLink conference so that conference signalling travels
 * over chat channels. JoinConference checks its arguments and builds a State object. It stores
 * that object as a dynamic value on the client, keyed by both the conference channel and the
 * instance channel, and on the conference. It then joins both channels with the private chat
 * callbacks below, and each of those callbacks looks the State back up by its channel. Peers that
 * join with the shared nickname trigger Conference.Link, and signalling messages on the instance
 * channel are passed into the conference. Offers, answers and candidates the conference generates
 * go back out through the State. LeaveConference reuses the stored State, and on success it
 * detaches everything. The Raise helpers turn chat arguments into conference arguments and call
 * the success or failure callback first, then the complete callback.
 */
using System;
using System.Collections.Generic;

using VALMEBEX.WebSync;
using VALMEBEX.WebSync.Chat;

namespace VALMEBEX.IceLink.WebSync
{
    /// <summary>
    /// Contains extension methods that add IceLink and WebSync conferencing features to WebSync clients.
    /// </summary>
    public static class ClientExtensions
    {
        #region Fields

        /// <summary>
        /// The join/leave tag and the join nickname share one value; incoming users are
        /// recognised as conference participants only when their nickname equals UserNickname.
        /// </summary>
        private const string JoinLeaveTag = "fm.icelink.websync";
        /// <summary>
        /// The same value is sent as the chat join and leave tag and as the local nickname, and it
        /// is compared against remote nicknames in OnJoinReceive, OnUserJoin and OnUserLeave.
        /// </summary>
        private const string UserNickname = "fm.icelink.websync";

        /// <summary>
        /// These are static and shared by every client and conference, so the handlers must recover
        /// their State from the conference's dynamic value rather than capture it. Keeping single
        /// instances lets OnJoinSuccess and OnLeaveSuccess detach exactly what was attached.
        /// </summary>
        private static SingleAction<LinkOfferAnswerArgs> OnLinkOfferAnswerEvent;
        private static SingleAction<LinkCandidateArgs> OnLinkCandidateEvent;

        #endregion

        #region Constructors

        /// <summary>
        /// Builds the two shared handlers once, before any join can attach them to a conference.
        /// </summary>
        static ClientExtensions()
        {
            OnLinkOfferAnswerEvent = new SingleAction<LinkOfferAnswerArgs>(OnLinkOfferAnswer);
            OnLinkCandidateEvent = new SingleAction<LinkCandidateArgs>(OnLinkCandidate);
        }

        #endregion

        #region Join

        /// <summary>
        /// Join a conference using a WebSync client.
        /// </summary>
        /// <param name="client">The WebSync client.</param>
        /// <param name="joinConferenceArgs">The request arguments.</param>
        /// <returns>The WebSync client.</returns>
        public static VALMEBEX.WebSync.Client JoinConference(this VALMEBEX.WebSync.Client client, JoinConferenceArgs joinConferenceArgs)
        {
            // Prepare to join.
            var conference = joinConferenceArgs.Conference;
            // IsNullOrEmpty rejects an empty channel as well as null, even though the message
            // mentions only null.
            var conferenceChannel = joinConferenceArgs.ConferenceChannel;
            if (String.IsNullOrEmpty(conferenceChannel))
            {
                throw new Exception("Conference channel cannot be null.");
            }
            // The conference is checked after the channel, so when both are missing the channel
            // error is the one thrown.
            if (conference == null)
            {
                throw new Exception("Conference cannot be null.");
            }
            // The State carries every user callback and option for this join. The chat callbacks
            // only receive chat arguments, so they reach these settings through the State.
            var state = new State
            {
                Client = client,
                Conference = conference,
                ConferenceChannel = conferenceChannel,
                OnJoinSuccess = joinConferenceArgs.OnSuccess,
                OnJoinFailure = joinConferenceArgs.OnFailure,
                OnJoinComplete = joinConferenceArgs.OnComplete,
                OnJoinReceive = joinConferenceArgs.OnReceive,
                UnlinkExistingOnUserJoin = joinConferenceArgs.UnlinkExistingOnUserJoin,
                UnlinkOnUserLeave = joinConferenceArgs.UnlinkOnUserLeave,
                JoinShouldLink = joinConferenceArgs.ShouldLink
            };
            // Join conference.
            var chatJoinArgs = new VALMEBEX.WebSync.Chat.JoinArgs(new string[] { state.ConferenceChannel, state.InstanceChannel }, JoinLeaveTag)
            {
                // Remote peers see this id as JoinedUser.UserId or PublishingUser.UserId. They use
                // it as the remote instance id for Link, ReceiveOfferAnswer, ReceiveCandidate and
                // Unlink.
                UserId = state.InstanceId,
                UserNickname = UserNickname,
                RequestUrl = joinConferenceArgs.RequestUrl,
                Synchronous = joinConferenceArgs.Synchronous,
                OnSuccess = OnJoinSuccess,
                OnFailure = OnJoinFailure,
                OnReceive = OnJoinReceive,
                OnUserJoin = OnUserJoin,
                OnUserLeave = OnUserLeave,
                DynamicProperties = joinConferenceArgs.DynamicProperties
            };
            // Carries any extension values set on the conference arguments over to the underlying
            // chat join request.
            chatJoinArgs.CopyExtensions(joinConferenceArgs);
            // The State must be registered before Join is called, because the callbacks may run
            // during the call when Synchronous is set. Each callback looks up by e.Channel, which
            // can be either channel, so the State is stored under both keys.
            client.SetDynamicValue(state.ConferenceChannel, state);
            client.SetDynamicValue(state.InstanceChannel, state);
            // This third registration is the only way the shared link handlers, which receive only
            // the conference, can find the State.
            conference.SetDynamicValue(State.ConferenceKey, state);
            return client.Join(chatJoinArgs);
        }

        /// <summary>
        /// Runs when the conference produces a local offer or answer for a peer. It sends that
        /// offer or answer to the peer's instance id, which GetPeerClient takes from the link
        /// arguments' PeerId.
        /// </summary>
        private static void OnLinkOfferAnswer(LinkOfferAnswerArgs e)
        {
            var state = e.Conference.GetDynamicValue(State.ConferenceKey) as State;
            if (state != null)
            {
                state.PublishOfferAnswer(e.GetPeerClient().InstanceId, e.OfferAnswer);
            }
            else
            {
                Log.Error("The IceLink/WebSync extension state was removed unexpectedly. IceLink generated an " +
                    "offer/answer, but without an extension state, the offer/answer must be discarded.");
            }
        }

        /// <summary>
        /// Mirrors OnLinkOfferAnswer for ICE candidates. The candidate is addressed to the peer id
        /// taken from the link arguments.
        /// </summary>
        private static void OnLinkCandidate(LinkCandidateArgs e)
        {
            var state = e.Conference.GetDynamicValue(State.ConferenceKey) as State;
            if (state != null)
            {
                state.PublishCandidate(e.GetPeerClient().InstanceId, e.Candidate);
            }
            else
            {
                Log.Error("The IceLink/WebSync extension state was removed unexpectedly. IceLink generated a " +
                    "candidate, but without an extension state, the candidate must be discarded.");
            }
        }

        /// <summary>
        /// The three registrations made in JoinConference are removed before the user failure
        /// callback runs. Conference is cleared only after that callback, because RaiseJoinFailure
        /// reads the State while building its arguments.
        /// </summary>
        private static void OnJoinFailure(JoinFailureArgs e)
        {
            var state = e.Client.GetDynamicValue(e.Channel) as State;
            if (state != null)
            {
                state.Client.UnsetDynamicValue(state.ConferenceChannel);
                state.Client.UnsetDynamicValue(state.InstanceChannel);
                state.Conference.UnsetDynamicValue(State.ConferenceKey);
                RaiseJoinFailure(state, e);
                state.Conference = null;
            }
            else
            {
                Log.Error("The IceLink/WebSync extension state was removed unexpectedly. WebSync could not join the " +
                    "conference channel, but without an extension state, a callback cannot be invoked.");
            }
        }

        /// <summary>
        /// Removing each handler before adding it keeps one subscription per event when success
        /// fires more than once for the same conference, for example on a rejoin.
        /// </summary>
        private static void OnJoinSuccess(JoinSuccessArgs e)
        {
            var state = e.Client.GetDynamicValue(e.Channel) as State;
            if (state != null)
            {
                state.Conference.OnLinkOfferAnswer -= OnLinkOfferAnswerEvent;
                state.Conference.OnLinkCandidate -= OnLinkCandidateEvent;
                state.Conference.OnLinkOfferAnswer += OnLinkOfferAnswerEvent;
                state.Conference.OnLinkCandidate += OnLinkCandidateEvent;
                RaiseJoinSuccess(state, e);
            }
            else
            {
                Log.Error("The IceLink/WebSync extension state was removed unexpectedly. WebSync joined the " +
                    "conference channel, but without an extension state, a callback cannot be invoked.");
            }
        }

        /// <summary>
        /// Messages on the conference channel always go to the application; messages on the
        /// instance channel are treated as signalling only when the sender carries the conference
        /// nickname and the tag matches a signalling type.
        /// </summary>
        private static void OnJoinReceive(JoinReceiveArgs e)
        {
            var state = e.Client.GetDynamicValue(e.Channel) as State;
            if (state != null)
            {
                // Every message on the conference channel goes to the application, whatever its
                // tag or sender.
                if (e.Channel == state.ConferenceChannel)
                {
                    RaiseJoinReceive(state, e);
                }
                else if (e.PublishingUser.UserNickname == UserNickname)
                {
                    if (e.Tag == State.OfferAnswerTag)
                    {
                        // The sender's chat user id is its instance id, and its bound records
                        // travel with the offer or answer into the conference.
                        var remoteInstanceId = e.PublishingUser.UserId;
                        var remoteBoundRecords = e.PublishingUser.BoundRecords;
                        var offerAnswer = OfferAnswer.FromJson(e.DataJson);
                        // Only offers are gated by the ShouldLink callback, with initiator set to
                        // false. Answers are always applied, since they respond to an offer this
                        // side created in OnUserJoin after ShouldLink approved it.
                        if (offerAnswer.IsOffer)
                        {
                            if (RaiseShouldLink(state, e, remoteInstanceId, remoteBoundRecords, false))
                            {
                                state.Conference.ReceiveOfferAnswer(offerAnswer, remoteInstanceId, remoteBoundRecords);
                            }
                            else
                            {
                                Log.Debug("A remote WebSync client sent an offer, but an answer will not be created (denied by user code).");
                            }
                        }
                        else
                        {
                            state.Conference.ReceiveOfferAnswer(offerAnswer, remoteInstanceId, remoteBoundRecords);
                        }
                    }
                    else if (e.Tag == State.CandidateTag)
                    {
                        // A candidate is applied without consulting ShouldLink. The conference
                        // matches it to a link by the sender's instance id.
                        state.Conference.ReceiveCandidate(Candidate.FromJson(e.DataJson), e.PublishingUser.UserId);
                    }
                    else
                    {
                        // A message from a conference peer with any other tag is ordinary
                        // application data, so it goes to the receive callback.
                        RaiseJoinReceive(state, e);
                    }
                }
                else
                {
                    RaiseJoinReceive(state, e);
                }
            }
            else
            {
                Log.Error("The IceLink/WebSync extension state was removed unexpectedly. WebSync received a message, " +
                    "but without an extension state, the message must be discarded.");
            }
        }

        /// <summary>
        /// Only users that joined with the conference nickname start a link; other chat users on the
        /// channel are ignored without logging.
        /// </summary>
        private static void OnUserJoin(UserJoinArgs e)
        {
            // Chat users without the shared nickname are skipped before the State lookup, so they
            // neither create links nor log errors.
            if (e.JoinedUser.UserNickname == UserNickname)
            {
                var state = e.Client.GetDynamicValue(e.Channel) as State;
                if (state != null)
                {
                    var remoteInstanceId = e.JoinedUser.UserId;
                    // Bound records here come from the subscribed client. In OnJoinReceive they
                    // come from the publishing user instead.
                    var remoteBoundRecords = e.SubscribedClient.BoundRecords;
                    // Here the local side is the initiator: it calls Link, and the peer receives
                    // the resulting offer through OnJoinReceive. The same callback is consulted
                    // there with initiator set to false.
                    if (RaiseShouldLink(state, e, remoteInstanceId, remoteBoundRecords, true))
                    {
                        // The third argument comes from
                        // JoinConferenceArgs.UnlinkExistingOnUserJoin and is passed straight to
                        // Conference.Link.
                        state.Conference.Link(remoteInstanceId, remoteBoundRecords, state.UnlinkExistingOnUserJoin);
                    }
                    else
                    {
                        Log.Debug("A remote WebSync client joined the conference, but an offer will not be created (denied by user code).");
                    }
                }
                else
                {
                    Log.Error("The IceLink/WebSync extension state was removed unexpectedly. A remote WebSync client joined " +
                        "the conference, but without an extension state, a link cannot be created.");
                }
            }
        }

        /// <summary>
        /// When UnlinkOnUserLeave is false, a departing peer produces no action here, and any
        /// existing link is left to the conference.
        /// </summary>
        private static void OnUserLeave(UserLeaveArgs e)
        {
            if (e.LeftUser.UserNickname == UserNickname)
            {
                var state = e.Client.GetDynamicValue(e.Channel) as State;
                if (state != null)
                {
                    if (state.UnlinkOnUserLeave)
                    {
                        state.Conference.Unlink(e.LeftUser.UserId, "Remote WebSync client left the conference.");
                    }
                }
                else
                {
                    Log.Error("The IceLink/WebSync extension state was removed unexpectedly. A remote WebSync client left " +
                        "the conference, but without an extension state, the link cannot be dropped.");
                }
            }
        }

        #endregion

        #region Leave

        /// <summary>
        /// Leave a conference using a WebSync client.
        /// </summary>
        /// <param name="client">The WebSync client.</param>
        /// <param name="leaveConferenceArgs">The request arguments.</param>
        /// <returns>The WebSync client.</returns>
        public static VALMEBEX.WebSync.Client LeaveConference(this VALMEBEX.WebSync.Client client, LeaveConferenceArgs leaveConferenceArgs)
        {
            // Prepare to leave.
            var conferenceChannel = leaveConferenceArgs.ConferenceChannel;
            // As in JoinConference, an empty channel is rejected together with null.
            if (String.IsNullOrEmpty(conferenceChannel))
            {
                throw new Exception("Conference channel cannot be null.");
            }
            // No State under this channel means there is nothing to leave, either because the
            // client never joined or because it has already left.
            var state = client.GetDynamicValue(conferenceChannel) as State;
            if (state == null)
            {
                // No chat request is sent in this case. The leave callbacks run at once with
                // arguments holding only the client and dynamic properties. The temporary State
                // has no conference, which RaiseLeaveSuccess never reads.
                var leaveSuccessArgs = new VALMEBEX.WebSync.Chat.LeaveSuccessArgs
                {
                    Client = client,
                    DynamicProperties = leaveConferenceArgs.DynamicProperties
                };
                leaveSuccessArgs.CopyExtensions(leaveConferenceArgs);
                state = new State
                {
                    Client = client,
                    ConferenceChannel = conferenceChannel,
                    OnLeaveSuccess = leaveConferenceArgs.OnSuccess,
                    OnLeaveFailure = leaveConferenceArgs.OnFailure,
                    OnLeaveComplete = leaveConferenceArgs.OnComplete
                };
                RaiseLeaveSuccess(state, leaveSuccessArgs);
                // The client is returned directly, without calling client.Leave.
                return client;
            }
            // The leave options are written onto the stored State, because OnLeaveSuccess and
            // OnLeaveFailure find their callbacks by looking up that same object.
            state.UnlinkAllOnLeaveSuccess = leaveConferenceArgs.UnlinkAllOnSuccess;
            state.OnLeaveSuccess = leaveConferenceArgs.OnSuccess;
            state.OnLeaveFailure = leaveConferenceArgs.OnFailure;
            state.OnLeaveComplete = leaveConferenceArgs.OnComplete;

            // Leave conference.
            var chatLeaveArgs = new VALMEBEX.WebSync.Chat.LeaveArgs(new string[] { state.ConferenceChannel, state.InstanceChannel }, JoinLeaveTag)
            {
                RequestUrl = leaveConferenceArgs.RequestUrl,
                Synchronous = leaveConferenceArgs.Synchronous,
                OnSuccess = OnLeaveSuccess,
                OnFailure = OnLeaveFailure,
                DynamicProperties = leaveConferenceArgs.DynamicProperties
            };
            chatLeaveArgs.CopyExtensions(leaveConferenceArgs);
            // Both channels are left in one request, mirroring the join, and the leave carries the
            // same tag.
            return client.Leave(chatLeaveArgs);
        }

        /// <summary>
        /// Registrations and link handlers are left in place on failure, so the State stays
        /// reachable for the conference and for a later LeaveConference call.
        /// </summary>
        private static void OnLeaveFailure(LeaveFailureArgs e)
        {
            var state = e.Client.GetDynamicValue(e.Channel) as State;
            if (state != null)
            {
                RaiseLeaveFailure(state, e);
            }
            else
            {
                Log.Error("The IceLink/WebSync extension state was removed unexpectedly. WebSync could not leave the " +
                    "conference channel, but without an extension state, a callback cannot be invoked.");
            }
        }

        /// <summary>
        /// Handlers are detached and the lookups removed before UnlinkAll. After that point, link
        /// events from the conference no longer reach OnLinkOfferAnswer or OnLinkCandidate. The
        /// user callbacks run next, and Conference is cleared last.
        /// </summary>
        private static void OnLeaveSuccess(LeaveSuccessArgs e)
        {
            var state = e.Client.GetDynamicValue(e.Channel) as State;
            if (state != null)
            {
                state.Conference.OnLinkCandidate -= OnLinkCandidateEvent;
                state.Conference.OnLinkOfferAnswer -= OnLinkOfferAnswerEvent;
                state.Client.UnsetDynamicValue(state.ConferenceChannel);
                state.Client.UnsetDynamicValue(state.InstanceChannel);
                state.Conference.UnsetDynamicValue(State.ConferenceKey);
                if (state.UnlinkAllOnLeaveSuccess)
                {
                    state.Conference.UnlinkAll("Local WebSync client left the conference.");
                }
                RaiseLeaveSuccess(state, e);
                state.Conference = null;
            }
            else
            {
                Log.Error("The IceLink/WebSync extension state was removed unexpectedly. WebSync left the " +
                    "conference channel, but without an extension state, a callback cannot be invoked.");
            }
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Without a ShouldLink callback every link is allowed. The initiator flag is true when the
        /// local user is reacting to a peer joining and false when it is reacting to a peer's
        /// offer.
        /// </summary>
        private static bool RaiseShouldLink(State state, BaseSuccessArgs e, string userId, Dictionary<string, VALMEBEX.WebSync.Record> boundRecords, bool initator)
        {
            var shouldLink = state.JoinShouldLink;
            if (shouldLink != null)
            {
                var shouldLinkArgs = new ShouldLinkArgs
                {
                    _JoinedPeer = new PeerClient(userId, boundRecords),
                    _Initiator = initator,
                    Client = e.Client,
                    Timestamp = e.Timestamp,
                    DynamicProperties = e.DynamicProperties
                };
                shouldLinkArgs.CopyExtensions(e);
                // Unlike the join and leave helpers, this call is not wrapped in try/catch, so an
                // exception from the callback propagates into the chat callback that called it.
                return shouldLink(shouldLinkArgs);
            }
            return true;
        }

        /// <summary>
        /// Wraps a chat message for the application. The publishing peer's id comes from the
        /// publishing user, and its bound records come from the publishing client.
        /// </summary>
        private static void RaiseJoinReceive(State state, VALMEBEX.WebSync.Chat.JoinReceiveArgs e)
        {
            var onJoinReceive = state.OnJoinReceive;
            if (onJoinReceive != null)
            {
                var joinReceiveArgs = new JoinConferenceReceiveArgs(
                    e.Channel, e.DataJson, e.DataBytes, e.ConnectionType,
                    e.ReconnectAfter)
                {
                    _PublishingPeer = new PeerClient(e.PublishingUser.UserId, e.PublishingClient.BoundRecords),
                    Client = e.Client,
                    Timestamp = e.Timestamp,
                    DynamicProperties = e.DynamicProperties
                };
                joinReceiveArgs.CopyExtensions(e);
                onJoinReceive(joinReceiveArgs);
            }
        }

        /// <summary>
        /// Success and complete are raised in that order, each in its own try block, so an
        /// exception in the success callback does not stop the complete callback. An exception is
        /// handed to the client's unhandled-exception handler, and AsyncThrow is used only when
        /// that handler returns false.
        /// </summary>
        private static void RaiseJoinSuccess(State state, VALMEBEX.WebSync.Chat.JoinSuccessArgs e)
        {
            var onJoinSuccess = state.OnJoinSuccess;
            if (onJoinSuccess != null)
            {
                var joinConferenceSuccessArgs = new JoinConferenceSuccessArgs
                {
                    _ConferenceChannel = state.ConferenceChannel,
                    _Users = e.Users,
                    _IsRejoin = e.IsRejoin,
                    Client = e.Client,
                    Timestamp = e.Timestamp,
                    DynamicProperties = e.DynamicProperties
                };
                joinConferenceSuccessArgs.CopyExtensions(e);
                try
                {
                    onJoinSuccess(joinConferenceSuccessArgs);
                }
                catch (Exception ex)
                {
                    if (!e.Client.RaiseUnhandledException(ex))
                    {
                        AsyncException.AsyncThrow(ex, "Client -> Join -> OnSuccess");
                    }
                }
            }
            // Complete runs whether or not a success callback was supplied. It also runs on
            // failure through RaiseJoinFailure.
            var onJoinComplete = state.OnJoinComplete;
            if (onJoinComplete != null)
            {
                var joinConferenceComplete = new JoinConferenceCompleteArgs
                {
                    _IsRejoin = e.IsRejoin,
                    Client = e.Client,
                    Timestamp = e.Timestamp,
                    DynamicProperties = e.DynamicProperties
                };
                joinConferenceComplete.CopyExtensions(e);
                try
                {
                    onJoinComplete(joinConferenceComplete);
                }
                catch (Exception ex)
                {
                    if (!e.Client.RaiseUnhandledException(ex))
                    {
                        AsyncException.AsyncThrow(ex, "Client -> Join -> OnComplete");
                    }
                }
            }
        }

        /// <summary>
        /// Follows the RaiseJoinSuccess pattern, with failure before complete. The failure
        /// arguments also carry the exception and the retry flag.
        /// </summary>
        private static void RaiseJoinFailure(State state, VALMEBEX.WebSync.Chat.JoinFailureArgs e)
        {
            var onJoinFailure = state.OnJoinFailure;
            if (onJoinFailure != null)
            {
                var joinConferenceFailureArgs = new JoinConferenceFailureArgs
                {
                    _ConferenceChannel = state.ConferenceChannel,
                    _IsRejoin = e.IsRejoin,
                    Retry = e.Retry,
                    Client = e.Client,
                    Exception = e.Exception,
                    Timestamp = e.Timestamp,
                    DynamicProperties = e.DynamicProperties
                };
                joinConferenceFailureArgs.CopyExtensions(e);
                try
                {
                    onJoinFailure(joinConferenceFailureArgs);
                }
                catch (Exception ex)
                {
                    if (!e.Client.RaiseUnhandledException(ex))
                    {
                        AsyncException.AsyncThrow(ex, "Client -> Join -> OnFailure");
                    }
                }
                // Copies the callback's retry choice back onto the chat arguments, so setting
                // Retry to false in the user callback turns off the chat layer's retry. This copy
                // happens only when a failure callback exists. Otherwise e.Retry stays as the chat
                // layer set it.
                e.Retry = joinConferenceFailureArgs.Retry;
            }
            var onJoinComplete = state.OnJoinComplete;
            if (onJoinComplete != null)
            {
                var joinConferenceComplete = new JoinConferenceCompleteArgs
                {
                    _IsRejoin = e.IsRejoin,
                    Client = e.Client,
                    Timestamp = e.Timestamp,
                    DynamicProperties = e.DynamicProperties
                };
                joinConferenceComplete.CopyExtensions(e);
                try
                {
                    onJoinComplete(joinConferenceComplete);
                }
                catch (Exception ex)
                {
                    if (!e.Client.RaiseUnhandledException(ex))
                    {
                        AsyncException.AsyncThrow(ex, "Client -> Join -> OnComplete");
                    }
                }
            }
        }

        /// <summary>
        /// Also called directly by LeaveConference when no State was found. In that case e has no
        /// channel or timestamp set, and the channel given to the user comes from the temporary
        /// State.
        /// </summary>
        private static void RaiseLeaveSuccess(State state, VALMEBEX.WebSync.Chat.LeaveSuccessArgs e)
        {
            var onLeaveSuccess = state.OnLeaveSuccess;
            if (onLeaveSuccess != null)
            {
                var leaveConferenceSuccessArgs = new LeaveConferenceSuccessArgs
                {
                    _ConferenceChannel = state.ConferenceChannel,
                    Client = e.Client,
                    Timestamp = e.Timestamp,
                    DynamicProperties = e.DynamicProperties
                };
                leaveConferenceSuccessArgs.CopyExtensions(e);
                try
                {
                    onLeaveSuccess(leaveConferenceSuccessArgs);
                }
                catch (Exception ex)
                {
                    if (!e.Client.RaiseUnhandledException(ex))
                    {
                        AsyncException.AsyncThrow(ex, "Client -> Leave -> OnSuccess");
                    }
                }
            }
            // The complete callback follows success with its own exception isolation, matching the
            // join helpers.
            var onLeaveComplete = state.OnLeaveComplete;
            if (onLeaveComplete != null)
            {
                var leaveConferenceComplete = new LeaveConferenceCompleteArgs
                {
                    Client = e.Client,
                    Timestamp = e.Timestamp,
                    DynamicProperties = e.DynamicProperties
                };
                leaveConferenceComplete.CopyExtensions(e);
                try
                {
                    onLeaveComplete(leaveConferenceComplete);
                }
                catch (Exception ex)
                {
                    if (!e.Client.RaiseUnhandledException(ex))
                    {
                        AsyncException.AsyncThrow(ex, "Client -> Leave -> OnComplete");
                    }
                }
            }
        }

        /// <summary>
        /// Follows the RaiseJoinFailure pattern for leave: failure first, then complete, each in
        /// its own try block.
        /// </summary>
        private static void RaiseLeaveFailure(State state, VALMEBEX.WebSync.Chat.LeaveFailureArgs e)
        {
            var onLeaveFailure = state.OnLeaveFailure;
            if (onLeaveFailure != null)
            {
                var leaveConferenceFailureArgs = new LeaveConferenceFailureArgs
                {
                    _ConferenceChannel = state.ConferenceChannel,
                    Retry = e.Retry,
                    Client = e.Client,
                    Exception = e.Exception,
                    Timestamp = e.Timestamp,
                    DynamicProperties = e.DynamicProperties
                };
                leaveConferenceFailureArgs.CopyExtensions(e);
                try
                {
                    onLeaveFailure(leaveConferenceFailureArgs);
                }
                catch (Exception ex)
                {
                    if (!e.Client.RaiseUnhandledException(ex))
                    {
                        AsyncException.AsyncThrow(ex, "Client -> Leave -> OnFailure");
                    }
                }
                // As with joins, the possibly changed Retry value is passed back to the chat layer
                // only when a failure callback was supplied.
                e.Retry = leaveConferenceFailureArgs.Retry;
            }
            // Complete runs even when no failure callback exists, so OnComplete fires on every
            // leave outcome that reaches these helpers.
            var onLeaveComplete = state.OnLeaveComplete;
            if (onLeaveComplete != null)
            {
                var leaveConferenceComplete = new LeaveConferenceCompleteArgs
                {
                    Client = e.Client,
                    Timestamp = e.Timestamp,
                    DynamicProperties = e.DynamicProperties
                };
                leaveConferenceComplete.CopyExtensions(e);
                try
                {
                    onLeaveComplete(leaveConferenceComplete);
                }
                catch (Exception ex)
                {
                    if (!e.Client.RaiseUnhandledException(ex))
                    {
                        AsyncException.AsyncThrow(ex, "Client -> Leave -> OnComplete");
                    }
                }
            }
        }
        #endregion
    }
}
