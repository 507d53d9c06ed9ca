/*
 * Implements a messaging client that handshakes with a server over /meta/handshake and then keeps
 * a /meta/connect stream polling, over HTTP long-polling or, when enabled and negotiated, a
 * WebSocket. Bind, unbind, subscribe, unsubscribe, publish, notify, service and disconnect
 * requests wait in a queue grouped by timeout, sync flag and URL, and that queue opens only when
 * ActivateStream runs after a successful handshake. It closes again on disconnect and on
 * reconnect. SendMany numbers every message, and SendCallback routes each reply back by Id to its
 * request's callback. Data arriving on the stream goes through ReceiveMessage to custom or
 * subscribed handlers, or waits in PendingReceives until one exists. Successful auto-rebind binds
 * and auto-resubscribe subscribes are cached and replayed after the next handshake, with
 * OnStateRestored raised once every replay has answered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Represents a client in the WebSync infrastructure.
    /// </summary>
    public class Client : BaseClient
    {
        #region Private Variables

        /// <summary>
        /// Protocol version strings that PerformConnect places in the handshake message's Version
        /// and MinimumVersion fields.
        /// </summary>
        private static string BayeuxVersion = "1.0";
        private static string BayeuxMinimumVersion = "1.0";

        /// <summary>
        /// Dynamic-value keys. ArgsKey stores each request's method args on the ClientRequest so
        /// its callback can read them back from ClientResponseArgs. StateKey stores the
        /// ClientSendState on the transfer request args so SendCallback can find the requests of a
        /// send.
        /// </summary>
        private static string ArgsKey = "fm.args";
        private static string StateKey = "fm.state";

        /// <summary>
        /// Static cache shared by every Client in the process, mapping a raw request URL to that
        /// URL with the token, src and AspxAutoDetectCookieSupport query parameters added.
        /// ProcessRequestUrl reads and writes it only in High concurrency mode, and always under
        /// RequestUrlCacheLock because several clients may touch it at once.
        /// </summary>
        private static Dictionary<string, string> RequestUrlCache = new Dictionary<string, string>();
        private static object RequestUrlCacheLock = new object();

        /// <summary>
        /// Set by PerformDisconnect and cleared by a user-initiated PerformConnect. While it is
        /// set, automatic retries and reconnects are dropped, StreamCallback ignores results, and a
        /// handshake that succeeds disconnects at once. It is volatile so transfer callbacks on
        /// other threads read the latest value without taking StateLock.
        /// </summary>
        private volatile bool DisconnectCalled;

        /// <summary>
        /// Backing field for StreamRequestUrl, holding the URL after wildcard replacement; a public
        /// constructor always assigns it, and assigning null throws.
        /// </summary>
        private string _StreamRequestUrl;

        /// <summary>
        /// Last message Id issued by SendMany. It starts at 0 and is incremented under CounterLock
        /// before use, so the first message gets Id "1" and no two messages from this client share
        /// an Id. SendCallback relies on this to match replies.
        /// </summary>
        private int Counter;
        /// <summary>
        /// Connect-retry backoff state. LastBackoffIndex is -1 until the first retry, so the first
        /// BackoffArgs handed to RetryBackoff has Index 0. RetryConnect advances both fields, and a
        /// successful handshake resets them to -1 and 0.
        /// </summary>
        private int LastBackoffIndex = -1;
        private int LastBackoffTimeout;
        /// <summary>
        /// Last interval advice in milliseconds. Restream never waits less than this before the
        /// next poll, and it is also the starting reconnect delay handed to receive handlers.
        /// </summary>
        private int LastInterval;
        /// <summary>
        /// Last reconnect advice. When it is Retry, a failed stream result that still carried
        /// messages leads to another poll instead of a full reconnect.
        /// </summary>
        private Reconnect? LastReconnect;
        /// <summary>
        /// Arguments of the current connect attempt and the successful handshake reply. They are
        /// kept in fields because ActivateStream may run later from a WebSocket open callback, and
        /// because WebSocketStreamFailure and MaybeRaiseStateRestored need them after the handshake
        /// callback has returned.
        /// </summary>
        private ConnectArgs ConnectArgs;
        private ClientResponseArgs ResponseArgs;

        /// <summary>
        /// Per-thread nesting count of user callbacks, keyed by the managed thread Id string.
        /// PreRaise increments it, PostRaise decrements it, and InCallback reports whether it is
        /// above 0; Bind and Subscribe use that to choose their AutoRebind and AutoResubscribe
        /// defaults.
        /// </summary>
        private IntegerMap ThreadCounters = new IntegerMap();
        private object ThreadCountersLock = new object();

        /// <summary>
        /// Gate for ProcessQueue. It is false until ActivateStream opens it and is set back to
        /// false by Reconnect and by the disconnect callback, so requests made in between wait in
        /// RequestQueue.
        /// </summary>
        private bool QueueActivated;
        /// <summary>
        /// Nesting depth of StartBatch calls; while it is above 0, ProcessQueue sends nothing.
        /// </summary>
        private int BatchCounter;
        /// <summary>
        /// Transfer used for handshakes and queued requests; it is created in the constructor and
        /// shut down on disconnect.
        /// </summary>
        private MessageTransfer RequestTransfer;
        /// <summary>
        /// Transfer used only for /meta/connect stream polls. On each activation it is replaced,
        /// with a fresh HTTP transfer by DoLongPolling or with a WebSocket transfer by
        /// TryWebSocket.
        /// </summary>
        private MessageTransfer StreamRequestTransfer;
        /// <summary>
        /// Count of replayed binds and subscribes whose final outcome is still outstanding after a
        /// handshake. PerformConnectCallback sets it and MaybeRaiseStateRestored counts it down.
        /// </summary>
        private int PendingRestoreStateCalls;
        /// <summary>
        /// Becomes true once a WebSocket opens and false on disconnect. WebSocketOpenFailure uses
        /// it to tell a socket that dropped after opening, which is tried again, from one that
        /// never opened, which falls back to long-polling.
        /// </summary>
        private bool WebSocketOpened;
        private object ReconnectCacheLock = new object();

        /// <summary>
        /// ReconnectCache lists, in success order, the args of binds and subscribes to replay after
        /// the next handshake. RebindCache maps each confirmed record key, and ResubscribeCache
        /// each GetSubscribeKey(channel, tag), to the cached args covering it. Unbind and
        /// unsubscribe use these maps to trim those args and to drop them once nothing points at
        /// them. All three are guarded by ReconnectCacheLock.
        /// </summary>
        private List<Extensible> ReconnectCache = new List<Extensible>();
        private Dictionary<string, BindArgs> RebindCache = new Dictionary<string, BindArgs>();
        private Dictionary<string, SubscribeArgs> ResubscribeCache = new Dictionary<string, SubscribeArgs>();
        private object BoundRecordsLock = new object();

        /// <summary>
        /// Records currently bound, keyed by record key, so a later bind of the same key replaces
        /// the stored record. Bind replies and server bind actions fill it, disconnect and
        /// reconnect empty it, and RaiseForcedUnbinds and GetBoundRecords read it.
        /// </summary>
        private Dictionary<string, Record> BoundRecords = new Dictionary<string, Record>();
        private object SubscribedChannelsLock = new object();
        /// <summary>
        /// Subscribed channels grouped by tag. The inner dictionary uses channel names as keys and
        /// never reads its values, so it acts as a set.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> SubscribedChannels = new Dictionary<string, Dictionary<string, object>>();
        private object SubscribedOnReceivesLock = new object();
        /// <summary>
        /// Receive handlers for confirmed subscriptions, keyed by tag and then by channel. This
        /// map, SubscribedDynamicProperties and PendingReceives are all guarded by
        /// SubscribedOnReceivesLock.
        /// </summary>
        private Dictionary<string, Dictionary<string, SingleAction<SubscribeReceiveArgs>>> SubscribedOnReceives = new Dictionary<string, Dictionary<string, SingleAction<SubscribeReceiveArgs>>>();
        /// <summary>
        /// Dynamic properties handed to a subscribed handler, keyed by GetSubscribeKey(channel,
        /// tag).
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> SubscribedDynamicProperties = new Dictionary<string, Dictionary<string, object>>();

        /// <summary>
        /// Channel messages that arrived before any custom or subscribed handler existed for their
        /// channel. They are kept in arrival order per channel until ProcessPendingReceives replays
        /// them.
        /// </summary>
        private Dictionary<string, List<Message>> PendingReceives = new Dictionary<string, List<Message>>();
        private object CustomOnReceivesLock = new object();
        /// <summary>
        /// Handlers installed through SetCustomOnReceive, keyed by tag and then by channel, and
        /// guarded by CustomOnReceivesLock. ReceiveMessage calls them before the subscribed
        /// handlers for the same channel.
        /// </summary>
        private Dictionary<string, Dictionary<string, SingleAction<SubscribeReceiveArgs>>> CustomOnReceives = new Dictionary<string, Dictionary<string, SingleAction<SubscribeReceiveArgs>>>();
        /// <summary>
        /// StateLock guards the IsConnecting, IsConnected and IsDisconnecting transitions together
        /// with the DisconnectCalled checks. QueueLock guards RequestQueue and QueueActivated.
        /// </summary>
        private object StateLock = new object();
        private object QueueLock = new object();
        /// <summary>
        /// Queued requests grouped by the key AddToQueue builds from timeout, sync flag and URL, so
        /// each group goes out as one SendMany call sharing those settings.
        /// </summary>
        private Dictionary<string, List<ClientRequest>> RequestQueue = new Dictionary<string, List<ClientRequest>>();

        /// <summary>
        /// Connection types offered in the handshake, in order of preference; each PerformConnect
        /// rebuilds it.
        /// </summary>
        private ConnectionType[] SupportedConnectionTypes = new ConnectionType[0];
        /// <summary>
        /// Transport for the stream. Negotiation in PerformConnectCallback sets it, and
        /// TryWebSocket or DoLongPolling overwrite it. SendCallback also uses it to decide which
        /// part of server advice applies.
        /// </summary>
        private ConnectionType ConnectionType = ConnectionType.LongPolling;

        private object BatchCounterLock = new object();
        private object PendingRestoreStateCallsLock = new object();
        private object CounterLock = new object();

        #endregion

        #region Public Properties

        /// <summary>
        /// A GUID representing the unique client ID of the client.
        /// </summary>
        public Guid ClientId { get; private set; }

        /// <summary>
        /// A GUID representing the session ID of the client.
        /// </summary>
        public Guid SessionId { get; private set; }

        /// <summary>
        /// A GUID representing the instanceId of the client.
        /// </summary>
        public Guid InstanceId { get; set; }

        /// <summary>
        /// The maximum period, in milliseconds, allocated for persistent connections such as long-polling.
        /// </summary>
        public int ServerTimeout { get; private set; }

        /// <summary>
        /// A Boolean value indicating whether the client is currently connected.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// A Boolean value indicating whether the client is currently connecting.
        /// </summary>
        public bool IsConnecting { get; private set; }

        /// <summary>
        /// A Boolean value indicating whether the client is currently disconnecting.
        /// </summary>
        public bool IsDisconnecting { get; private set; }

        /// <summary>
        /// The URL where streaming messages are sent, overriding RequestUrl. This property may be set at anytime.
        /// </summary>
        public string StreamRequestUrl
        {
            get
            {
                return this._StreamRequestUrl;
            }
            set
            {
                // Null throws here. Both public constructors assign this property, so the
                // single-URL constructor also throws on a null URL.
                if (value == null)
                {
                    throw new Exception("Stream request URL cannot be null.");
                }
                // The stored value has its wildcards already replaced by
                // HttpTransfer.ReplaceWildcards, so reading the property back can return a
                // different string than the one assigned.
                this._StreamRequestUrl = HttpTransfer.ReplaceWildcards(value);
            }
        }

        /// <summary>
        /// Force the client to always perform requests synchronously.
        /// </summary>
        public bool? Synchronous { get; set; }

        /// <summary>
        /// A token, echoed on every request. Tokens identify a request and may be used in other server-side operations.
        /// Useful and recommended for taking advantage of the AspxAutoDetectCookieSupport feature.
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// The maximum amount of time, in milliseconds, to wait for a stream request to complete. If this time is reached, an exception is thrown.
        /// </summary>
        public int StreamRequestTimeout
        {
            get
            {
                // The server may hold a stream poll open for up to ServerTimeout, so the poll's
                // limit adds that to the ordinary RequestTimeout; e.g. RequestTimeout 15000 and
                // ServerTimeout 25000 give 40000 ms. Before any handshake ServerTimeout is 0, and
                // this equals RequestTimeout.
                return this.RequestTimeout + this.ServerTimeout;
            }
        }

        /// <summary>
        /// If true, the client will disallow WebSockets and instead only use HTTP when communicating with the server.
        /// </summary>
        public bool DisableWebSockets { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructs a new Client.
        /// </summary>
        /// <param name="requestUrl">The URL where messages are sent to the server. This may be a WebSync or a TLS WebSync server.</param>
        public Client(string requestUrl)
            : this(requestUrl, requestUrl)
        {
        }

        /// <summary>
        /// Constructs a new Client.
        /// </summary>
        /// <param name="requestUrl">The URL where messages are sent to the server. This may be a WebSync or a TLS WebSync server.</param>
        /// <param name="streamRequestUrl">The URL where streaming messages are sent to the server, overrides RequestUrl. This may be a WebSync or a TLS WebSync server.</param>
        public Client(string requestUrl, string streamRequestUrl)
            : this()
        {
            // RequestUrl is assigned before StreamRequestUrl. The single-URL overload passes the
            // same string for both, so streaming uses the request URL until StreamRequestUrl is
            // changed.
            this.RequestUrl = requestUrl;
            this.StreamRequestUrl = streamRequestUrl;
        }

        private Client()
        {
            // Defaults are asynchronous requests, a time-based token, a fresh InstanceId and
            // WebSockets turned off. Unless DisableWebSockets is cleared before Connect, the
            // handshake offers only long-polling.
            this.Synchronous = false;
            this.Token = Client.GenerateToken();
            this.InstanceId = Guid.NewGuid();
            this.DisableWebSockets = true;
            // Only the non-stream transfer exists after construction; StreamRequestTransfer stays
            // null until DoLongPolling or TryWebSocket sets it.
            this.RequestTransfer = MessageTransferFactory.GetHttpMessageTransfer();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Generates a default token value.
        /// </summary>
        /// <returns>The generated token.</returns>
        public static string GenerateToken()
        {
            string s = DateTime.UtcNow.Ticks.ToString();
            // Keeps 8 digits of the current UTC tick count and drops the last 4: for a tick string
            // of length L it returns characters L-12 through L-5. One tick is 100 ns, so the
            // dropped digits cover 1 ms. The token therefore changes every millisecond and repeats
            // every 10^12 ticks, roughly 27.8 hours.
            return s.Substring(s.Length - 12, 8);
        }

        #region Custom OnReceive

        /// <summary>
        /// Overrides the default OnReceive method used when a channel is subscribed to without a tag.
        /// </summary>
        /// <param name="channel">The channel to install the custom OnReceive for.</param>
        /// <param name="onReceive">The custom OnReceive.</param>
        public void SetCustomOnReceive(string channel, SingleAction<SubscribeReceiveArgs> onReceive)
        {
            // The untagged overload registers under the empty tag, which is also the tag Subscribe
            // uses when none is given.
            this.SetCustomOnReceiveWithTag(channel, string.Empty, onReceive);
        }

        /// <summary>
        /// Overrides the default OnReceive method used when a channel is subscribed to with a tag.
        /// </summary>
        /// <param name="channel">The channel to install the custom OnReceive for.</param>
        /// <param name="tag">The tag to install the custom OnReceive for.</param>
        /// <param name="onReceive">The custom OnReceive.</param>
        public void SetCustomOnReceiveWithTag(string channel, string tag, SingleAction<SubscribeReceiveArgs> onReceive)
        {
            // Channel and handler must be non-null. A null tag becomes the empty tag, so passing
            // null and passing an empty string make the same registration.
            if (channel == null)
            {
                throw new Exception("channel cannot be null.");
            }
            if (onReceive == null)
            {
                throw new Exception("onReceive cannot be null.");
            }
            if (tag == null)
            {
                tag = string.Empty;
            }
            // Creates the tag's channel map on first use, then replaces any earlier handler for
            // the same tag and channel.
            lock (this.CustomOnReceivesLock)
            {
                Dictionary<string, SingleAction<SubscribeReceiveArgs>> channels = null;
                if (!this.CustomOnReceives.TryGetValue(tag, out channels))
                {
                    channels = new Dictionary<string, SingleAction<SubscribeReceiveArgs>>();
                    this.CustomOnReceives[tag] = channels;
                }
                channels[channel] = onReceive;
            }
            // Messages parked in PendingReceives because no handler existed are now delivered
            // through ReceiveMessage, which finds this new handler. The reconnect delay those
            // deliveries return is discarded. This runs after CustomOnReceivesLock is released.
            this.ProcessPendingReceives(new string[] { channel }, this.LastInterval);
        }

        /// <summary>
        /// Returns the custom OnReceive used when a channel is subscribed to without a tag.
        /// </summary>
        /// <param name="channel">The channel to return the custom OnReceive for.</param>
        /// <returns>The custom OnReceive, if one has been set, otherwise null.</returns>
        public SingleAction<SubscribeReceiveArgs> GetCustomOnReceive(string channel)
        {
            // The untagged lookup reads the empty-tag entry.
            return this.GetCustomOnReceiveWithTag(channel, string.Empty);
        }

        /// <summary>
        /// Returns the custom OnReceive used when a channel is subscribed to with a tag.
        /// </summary>
        /// <param name="channel">The channel to return the custom OnReceive for.</param>
        /// <param name="tag">The tag to return the custom OnReceive for.</param>
        /// <returns>The custom OnReceive, if one has been set, otherwise null.</returns>
        public SingleAction<SubscribeReceiveArgs> GetCustomOnReceiveWithTag(string channel, string tag)
        {
            if (channel == null)
            {
                throw new Exception("channel cannot be null.");
            }
            if (tag == null)
            {
                tag = string.Empty;
            }
            // Stays null when the tag has no map or when the tag's map lacks the channel.
            SingleAction<SubscribeReceiveArgs> onReceive = null;
            lock (this.CustomOnReceivesLock)
            {
                Dictionary<string, SingleAction<SubscribeReceiveArgs>> channels = null;
                if (this.CustomOnReceives.TryGetValue(tag, out channels))
                {
                    if (!channels.TryGetValue(channel, out onReceive))
                    {
                        onReceive = null;
                    }
                }
            }
            return onReceive;
        }

        /// <summary>
        /// Removes a custom OnReceive used when a channel is subscribed to without a tag.
        /// </summary>
        /// <param name="channel">The channel to remove the custom OnReceive for.</param>
        /// <returns>True if the custom OnReceive was successfully removed, otherwise false.</returns>
        public bool UnsetCustomOnReceive(string channel)
        {
            // The untagged removal targets the empty-tag entry.
            return this.UnsetCustomOnReceiveWithTag(channel, string.Empty);
        }

        /// <summary>
        /// Removes a custom OnReceive used when a channel is subscribed to with a tag.
        /// </summary>
        /// <param name="channel">The channel to remove the custom OnReceive for.</param>
        /// <param name="tag">The tag to remove the custom OnReceive for.</param>
        /// <returns>True if the custom OnReceive was successfully removed, otherwise false.</returns>
        public bool UnsetCustomOnReceiveWithTag(string channel, string tag)
        {
            if (channel == null)
            {
                throw new Exception("channel cannot be null.");
            }
            if (tag == null)
            {
                tag = string.Empty;
            }
            // Returns false when either the tag or the channel is missing. A tag whose last
            // channel is removed is dropped from CustomOnReceives, so the map only holds tags with
            // at least one handler.
            lock (this.CustomOnReceivesLock)
            {
                Dictionary<string, SingleAction<SubscribeReceiveArgs>> channels = null;
                if (this.CustomOnReceives.TryGetValue(tag, out channels))
                {
                    if (channels.Remove(channel))
                    {
                        if (channels.Count == 0)
                        {
                            this.CustomOnReceives.Remove(tag);
                        }
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
        }

        #endregion

        #endregion

        #region Public Events

        /// <summary>
        /// Occurs when the client receives a Notify.
        /// </summary>
        public event SingleAction<NotifyReceiveArgs> OnNotify;
        /// <summary>
        /// Occurs when the client has bound records on the server.
        /// </summary>
        public event SingleAction<ServerBindArgs> OnServerBind;
        /// <summary>
        /// Occurs when the client has unbound records on the server.
        /// </summary>
        public event SingleAction<ServerUnbindArgs> OnServerUnbind;
        /// <summary>
        /// Occurs when the client has subscribed to channels on the server.
        /// </summary>
        public event SingleFunction<ServerSubscribeArgs, SingleAction<SubscribeReceiveArgs>> OnServerSubscribe;
        /// <summary>
        /// Occurs when the client has unsubscribed from channels on the server.
        /// </summary>
        public event SingleAction<ServerUnsubscribeArgs> OnServerUnsubscribe;
        /// <summary>
        /// Occurs when the connect() method has successfully handshaked with the server.
        /// </summary>
        public event SingleAction<ConnectSuccessArgs> OnConnectSuccess;
        /// <summary>
        /// Occurs when the connect() method fails to handshake with the server.
        /// </summary>
        public event SingleAction<ConnectFailureArgs> OnConnectFailure;
        /// <summary>
        /// Occurs when the connect() method has completed, regardless of success.
        /// </summary>
        public event SingleAction<ConnectCompleteArgs> OnConnectComplete;
        /// <summary>
        /// Occurs when the subscribe() method has successfully subscribed to channels on the server.
        /// </summary>
        public event SingleAction<SubscribeSuccessArgs> OnSubscribeSuccess;
        /// <summary>
        /// Occurs when the subscribe() method fails to subscribe to channels on the server.
        /// </summary>
        public event SingleAction<SubscribeFailureArgs> OnSubscribeFailure;
        /// <summary>
        /// Occurs when the subscribe() method has completed, regardless of success.
        /// </summary>
        public event SingleAction<SubscribeCompleteArgs> OnSubscribeComplete;
        /// <summary>
        /// Occurs when the bind() method has successfully bound records on the server.
        /// </summary>
        public event SingleAction<BindSuccessArgs> OnBindSuccess;
        /// <summary>
        /// Occurs when the bind() method fails to bind records on the server.
        /// </summary>
        public event SingleAction<BindFailureArgs> OnBindFailure;
        /// <summary>
        /// Occurs when the bind() method has completed, regardless of success.
        /// </summary>
        public event SingleAction<BindCompleteArgs> OnBindComplete;
        /// <summary>
        /// Occurs when the unsubscribe() method has successfully unsubscribed from channels on the server.
        /// </summary>
        public event SingleAction<UnsubscribeSuccessArgs> OnUnsubscribeSuccess;
        /// <summary>
        /// Occurs when the unsubscribe() method fails to unsubscribe from channels on the server.
        /// </summary>
        public event SingleAction<UnsubscribeFailureArgs> OnUnsubscribeFailure;
        /// <summary>
        /// Occurs when the unsubscribe() method has completed, regardless of success.
        /// </summary>
        public event SingleAction<UnsubscribeCompleteArgs> OnUnsubscribeComplete;
        /// <summary>
        /// Occurs when the unbind() method has successfully unbound records on the server.
        /// </summary>
        public event SingleAction<UnbindSuccessArgs> OnUnbindSuccess;
        /// <summary>
        /// Occurs when the unbind() method fails to unbind records on the server.
        /// </summary>
        public event SingleAction<UnbindFailureArgs> OnUnbindFailure;
        /// <summary>
        /// Occurs when the unbind() method has completed, regardless of success.
        /// </summary>
        public event SingleAction<UnbindCompleteArgs> OnUnbindComplete;
        /// <summary>
        /// Occurs when the disconnect() method has completed, regardless of success.
        /// </summary>
        public event SingleAction<DisconnectCompleteArgs> OnDisconnectComplete;
        /// <summary>
        /// Occurs when the publish() method has successfully published data to a channel on the server.
        /// </summary>
        public event SingleAction<PublishSuccessArgs> OnPublishSuccess;
        /// <summary>
        /// Occurs when the publish() method fails to publish data to a channel on the server.
        /// </summary>
        public event SingleAction<PublishFailureArgs> OnPublishFailure;
        /// <summary>
        /// Occurs when the publish() method has completed, regardless of success.
        /// </summary>
        public event SingleAction<PublishCompleteArgs> OnPublishComplete;
        /// <summary>
        /// Occurs when the notify() method has successfully dispatched data to a client with the specified tag.
        /// </summary>
        public event SingleAction<NotifySuccessArgs> OnNotifySuccess;
        /// <summary>
        /// Occurs when the notify() method fails to dispatch data to a client with the specified tag.
        /// </summary>
        public event SingleAction<NotifyFailureArgs> OnNotifyFailure;
        /// <summary>
        /// Occurs when the notify() method has completed, regardless of success.
        /// </summary>
        public event SingleAction<NotifyCompleteArgs> OnNotifyComplete;
        /// <summary>
        /// Occurs when the service() method has successfully published data to a serviced channel on the server.
        /// </summary>
        public event SingleAction<ServiceSuccessArgs> OnServiceSuccess;
        /// <summary>
        /// Occurs when the service() method fails to publish data to a serviced channel on the server.
        /// </summary>
        public event SingleAction<ServiceFailureArgs> OnServiceFailure;
        /// <summary>
        /// Occurs when the service() method has completed, regardless of success.
        /// </summary>
        public event SingleAction<ServiceCompleteArgs> OnServiceComplete;
        /// <summary>
        /// Occurs when the stream method fails while connecting, connected or disconnecting.
        /// </summary>
        public event SingleAction<StreamFailureArgs> OnStreamFailure;
        /// <summary>
        /// Occurs after a reconnect has been attempted and all channels/records have been restored.
        /// </summary>
        public event SingleAction<StateRestoredArgs> OnStateRestored;

        #endregion

        #region Private Methods

        /// <summary>
        /// Decrements PendingRestoreStateCalls and raises the OnStateRestored event whenever it reaches 0.
        /// This method should be called whenever a Subscribe/Bind callback is made.
        /// </summary>
        private void MaybeRaiseStateRestored()
        {
            // Each replayed bind or subscribe calls this once from its final callback, meaning
            // success or a failure that will not be retried. E.g. with 3 replayed calls the
            // counter goes 3, 2, 1, 0, and only the call that brings it to 0 raises
            // OnStateRestored.
            if (this.DecrementPendingRestoreStateCalls() == 0)
            {
                // Read into a local because each Connect replaces the field; nothing is raised if
                // it is null.
                ConnectArgs connectArgs = this.ConnectArgs;
                if (connectArgs != null)
                {
                    this.RaiseStateRestored(connectArgs);
                }
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Builds the lookup key for a channel under a tag from the tag's length, a bar, the tag
        /// and then the channel. The length prefix keeps different splits apart: tag "ab" with
        /// channel "/c" gives "2|ab/c", while tag "a" with channel "b/c" gives "1|ab/c". A null tag
        /// gives "-1|" plus the channel, which differs from the empty tag's "0|" prefix.
        /// </summary>
        private static string GetSubscribeKey(string channel, string tag)
        {
            if (tag == null)
            {
                return string.Format("-1|{0}", channel);
            }
            else
            {
                return string.Format("{0}|{1}{2}", tag.Length.ToString(), tag, channel);
            }
        }

        /// <summary>
        /// Decrements PendingRestoreStateCalls by 1 in a thread-safe manner and returns its new value.
        /// </summary>
        /// <returns>The new value of PendingRestoreStateCalls.</returns>
        private int DecrementPendingRestoreStateCalls()
        {
            // The decrement and the read happen under one lock, so two replies finishing together
            // each get their own value and only one of them reads 0.
            lock (this.PendingRestoreStateCallsLock)
            {
                this.PendingRestoreStateCalls--;
                return this.PendingRestoreStateCalls;
            }
        }

        #endregion

        #region Client Methods

        /// <summary>
        /// Runs when the stream fails for good. Stream failure callbacks decide whether to
        /// reconnect and may supply new ConnectArgs. Then every subscription and binding is
        /// reported as force-removed, local state is cleared, the queue is closed, and a handshake
        /// marked as a reconnect starts.
        /// </summary>
        private void Reconnect(ConnectArgs connectArgs, ClientResponseArgs responseArgs)
        {
            ConnectArgs newConnectArgs = null;
            // Reconnecting defaults to true, and only the per-connect OnStreamFailure callback can
            // turn it off. A handler may put different ConnectArgs into the failure args, and
            // those are used for the new handshake.
            bool reconnect = this.RaiseStreamFailure(connectArgs, responseArgs, true, out newConnectArgs);
            if (newConnectArgs == null)
            {
                newConnectArgs = connectArgs;
            }

            // Forced events are raised before the clear below because they enumerate
            // SubscribedChannels and BoundRecords to build their args.
            this.RaiseForcedUnsubscribes(connectArgs, responseArgs);
            this.RaiseForcedUnbinds(connectArgs, responseArgs);

            // IsConnected is cleared under StateLock, so a later Connect is not rejected as
            // already connected.
            lock (this.StateLock)
            {
                this.ClearBoundRecords();
                this.ClearSubscribedChannels();

                this.IsConnected = false;
            }

            // Closing the queue makes calls issued during the reconnect wait in RequestQueue until
            // the next ActivateStream flushes them.
            lock (this.QueueLock)
            {
                this.QueueActivated = false;
            }

            if (reconnect)
            {
                // The previous Ids travel in the new handshake, since PerformConnect copies them
                // when both are set. The call goes through Connect, so PerformConnect drops it if
                // Disconnect has been called in the meantime.
                newConnectArgs.IsReconnect = true;
                newConnectArgs.LastClientId = this.ClientId;
                newConnectArgs.LastSessionId = this.SessionId;
                this.Connect(newConnectArgs);
            }
        }
			
        private void Restream(ConnectArgs connectArgs, bool receivedMessages, int reconnectAfter)
        {
            // The delay never drops below LastInterval; e.g. a handler asking for 0 while
            // LastInterval is 500 gives 500.
            if (reconnectAfter < this.LastInterval)
            {
                reconnectAfter = this.LastInterval;
            }

            // Only Low concurrency mode waits, using a deferred timer. In other modes, or with a
            // delay of 0, the next poll goes out at once and the delay has no effect.
            if (this.ConcurrencyMode == ConcurrencyMode.Low && reconnectAfter > 0)
            {
                Deferrer.Defer(
                    this.StreamDeferred,
                    reconnectAfter,
                    new DeferredStreamState { ConnectArgs = connectArgs, ReceivedMessages = receivedMessages }
                );
            }
            else
            {
                this.Stream(connectArgs, receivedMessages);
            }
        }

        /// <summary>
        /// Timer callback for Restream; it unpacks the ConnectArgs and the acknowledgement flag
        /// packed there.
        /// </summary>
        private void StreamDeferred(object s)
        {
            DeferredStreamState state = (DeferredStreamState)s;
            this.Stream(state.ConnectArgs, state.ReceivedMessages);
        }

        private void Stream(ConnectArgs connectArgs, bool receivedMessages)
        {
            // Sends the poll directly, bypassing the queue and any open batch. Acknowledgement
            // tells the server whether the previous poll delivered messages, and ConnectionType
            // names the negotiated transport.
            ClientRequest cr = new ClientRequest
            {
                Message = new Message("/meta/connect") { ConnectionType = this.ConnectionType, Acknowledgement = receivedMessages },
                Callback = this.StreamCallback
            };
            // The ConnectArgs ride along so StreamCallback knows which connect the poll belongs
            // to.
            cr.SetDynamicValue(ArgsKey, connectArgs);
            // SendMany treats a single /meta/connect as a stream request. It therefore uses
            // StreamRequestTransfer and StreamRequestTimeout, and the 0 timeout passed here is
            // replaced.
            this.Send(cr, this.StreamRequestUrl, false, 0);
        }

        private void StreamCallback(ClientResponseArgs responseArgs)
        {
            // Handles each poll result: reconnect on failure, poll again on an empty reply, or
            // deliver the data and then poll again.
            ConnectArgs connectArgs = (ConnectArgs)responseArgs.GetDynamicValue(ArgsKey);
            // Results that arrive while not connected, during a handshake or disconnect, or after
            // Disconnect was called are dropped without another poll, which ends the polling loop.
            if (!this.IsConnected || this.IsConnecting || this.IsDisconnecting || this.DisconnectCalled)
            {
                return;
            }
            // On failure, only a result that still carried messages, combined with Retry advice,
            // keeps the session and polls again after LastInterval. Every other failure
            // reconnects, including a WebSocket stream error, which carries no Responses.
            if (responseArgs.Exception != null)
            {
                if (responseArgs.Responses != null)
                {
                    if (this.LastReconnect != null && this.LastReconnect.Value == VALMEBEX.WebSync.Reconnect.Retry)
                    {
                        this.Restream(connectArgs, false, this.LastInterval);
                    }
                    else
                    {
                        this.Reconnect(connectArgs, responseArgs);
                    }
                }
                else
                {
                    this.Reconnect(connectArgs, responseArgs);
                }
            }
            else if (responseArgs.Responses.Length == 1 && responseArgs.Responses[0].BayeuxChannel == "/meta/connect")
            {
                // A result holding only the /meta/connect reply brought no data, so the next poll
                // goes out without acknowledgement.
                this.Restream(connectArgs, false, this.LastInterval);
            }
            else
            {
                // Data messages are delivered inside PreRaise/PostRaise on this thread, so a Bind
                // or Subscribe called from a receive handler counts as in-callback and defaults to
                // no auto-rebind or auto-resubscribe. Each handler may change the reconnect delay,
                // and the value left after the last message is used.
                int reconnectAfter = this.LastInterval;
                string threadId = this.GetThreadId();
                this.PreRaise(threadId);
                try
                {
                    foreach (Message response in responseArgs.Responses)
                    {
                        reconnectAfter = this.ReceiveMessage(response, reconnectAfter);
                    }
                }
                finally
                {
                    this.PostRaise(threadId);
                }
                // Acknowledgement true tells the server that the messages from this poll arrived.
                this.Restream(connectArgs, true, reconnectAfter);
            }
        }

        private int ReceiveMessage(Message message, int reconnectAfter)
        {
            // A /meta/notify tagged fm.server wraps a server action as JSON in its data. Other
            // notifies go to OnNotify and are dropped when no handler is attached. Every other
            // message is treated as channel data.
            if (message.BayeuxChannel == "/meta/notify")
            {
                if (message.Tag == "fm.server")
                {
                    Message serverMessage = Message.FromJson(message.DataJson);
                    reconnectAfter = this.ProcessServerAction(serverMessage, reconnectAfter);
                }
                else
                {
                    SingleAction<NotifyReceiveArgs> onNotify = this.OnNotify;
                    if (onNotify != null)
                    {
                        reconnectAfter = this.RaiseNotifyDelivery(onNotify, message, reconnectAfter);
                    }
                }
            }
            else
            {
                // Handlers and their dynamic properties are collected in two parallel lists, so
                // index i of both lists belongs to the same handler. Channels match by exact
                // string comparison only.
                List<SingleAction<SubscribeReceiveArgs>> subscribedOnReceives = new List<SingleAction<SubscribeReceiveArgs>>();
                List<Dictionary<string, object>> dynamicPropertiesList = new List<Dictionary<string, object>>();

                // Custom handlers are collected first, and each gets a new empty property bag.
                lock (this.CustomOnReceivesLock)
                {
                    foreach (string tag in this.CustomOnReceives.Keys)
                    {
                        Dictionary<string, SingleAction<SubscribeReceiveArgs>> channels = this.CustomOnReceives[tag];
                        foreach (string channel in channels.Keys)
                        {
                            if (channel == message.Channel)
                            {
                                subscribedOnReceives.Add(channels[channel]);
                                dynamicPropertiesList.Add(new Dictionary<string, object>());
                            }
                        }
                    }
                }

                // Subscribed handlers get the properties stored for their tag and channel, or an
                // empty bag if none were stored.
                lock (this.SubscribedOnReceivesLock)
                {
                    foreach (string tag in this.SubscribedOnReceives.Keys)
                    {
                        Dictionary<string, SingleAction<SubscribeReceiveArgs>> channels = this.SubscribedOnReceives[tag];
                        foreach (string channel in channels.Keys)
                        {
                            if (channel == message.Channel)
                            {
                                subscribedOnReceives.Add(channels[channel]);
                                Dictionary<string, object> dynamicProperties = null;
                                if (!this.SubscribedDynamicProperties.TryGetValue(GetSubscribeKey(channel, tag), out dynamicProperties))
                                {
                                    dynamicProperties = new Dictionary<string, object>();
                                }
                                dynamicPropertiesList.Add(dynamicProperties);
                            }
                        }
                    }
                    // With no handler at all, the message is parked under its channel and the
                    // delay is returned unchanged. The check and the parking happen under the lock
                    // AddSubscribedOnReceive holds while registering and flushing, so a message
                    // cannot be parked between a subscription's registration and its flush.
                    if (subscribedOnReceives.Count == 0)
                    {
                        List<Message> pendingReceives = null;
                        if (!this.PendingReceives.TryGetValue(message.Channel, out pendingReceives))
                        {
                            pendingReceives = new List<Message>();
                            this.PendingReceives[message.Channel] = pendingReceives;
                        }
                        pendingReceives.Add(message);
                        return reconnectAfter;
                    }
                }

                // Handlers run after the locks are released, in collection order, each receiving
                // the delay left by the previous one. Both lists always grow together, so the
                // bounds check always passes.
                for (int i = 0; i < subscribedOnReceives.Count; i++)
                {
                    SingleAction<SubscribeReceiveArgs> onReceive = subscribedOnReceives[i];
                    Dictionary<string, object> dynamicProperties = null;
                    if (i < dynamicPropertiesList.Count)
                    {
                        dynamicProperties = dynamicPropertiesList[i];
                    }
                    reconnectAfter = this.RaiseSubscribeDelivery(onReceive, dynamicProperties, message, reconnectAfter);
                }
            }
            return reconnectAfter;
        }

        #endregion

        #region Connect Methods

        /// <summary>
        /// Connect to the server. Performed asynchronously so it does not block the main thread. Use the event handlers to
        /// interrogate the connect result.
        /// </summary>
        public Client Connect()
        {
            return this.Connect(new ConnectArgs());
        }

        /// <summary>
        /// Connect to the server. Performed asynchronously so it does not block the main thread. Use the event handlers to
        /// interrogate the connect result.
        /// </summary>
        public Client Connect(ConnectArgs connectArgs)
        {
            // Returns this for chaining. The result arrives later through events and ConnectArgs
            // callbacks, unless the handshake is synchronous.
            this.PerformConnect(connectArgs);
            return this;
        }

        private void PerformConnect(ConnectArgs connectArgs)
        {
            // A static OnConnectRequest handler can cancel the connect; then nothing is sent and
            // no connect callbacks fire.
            if (this.RaiseRequestEvent<ClientConnectRequestArgs>(
                OnConnectRequest,
                new ClientConnectRequestArgs { MethodArgs = connectArgs },
                "OnConnectRequest"
            ))
            {
                lock (this.StateLock)
                {
                    // After Disconnect, automatic retries and reconnects stop here. A fresh user
                    // Connect passes this check and clears the flag.
                    if (this.DisconnectCalled)
                    {
                        if (connectArgs.IsRetry || connectArgs.IsReconnect)
                        {
                            return;
                        }
                    }
                    this.DisconnectCalled = false;
                    // Connecting twice fails at once with a synthesized failed handshake reply. It
                    // raises the full response, failure, complete and end sequence with retry
                    // forced off, and these callbacks run while StateLock is held.
                    if (this.IsConnecting || this.IsConnected)
                    {
                        string e = this.IsConnecting ? "Client is already connecting." : "Client is already connected.";

                        ClientResponseArgs responseArgs = new ClientResponseArgs
                        {
                            DynamicProperties = connectArgs.DynamicProperties,
                            Response = new Message("/meta/handshake") {
                                Extensions = connectArgs.Extensions,
                                Timestamp = DateTime.UtcNow,
                                Successful = false,
                                Error = e
                            },
                            Exception = new Exception(e)
                        };
                        this.RaiseResponseEvent<ClientConnectResponseArgs>(
                            OnConnectResponse,
                            new ClientConnectResponseArgs { MethodArgs = connectArgs },
                            "OnConnectResponse",
                            responseArgs
                        );

                        this.RaiseConnectFailure(connectArgs, responseArgs, false);
                        this.RaiseConnectComplete(connectArgs, responseArgs);

                        this.RaiseCompleteEvent<ClientConnectEndArgs>(
                            OnConnectEnd,
                            new ClientConnectEndArgs { MethodArgs = connectArgs },
                            "OnConnectEnd",
                            responseArgs
                        );
                        return;
                    }
                    // Set under the same lock as the check, so only one handshake can be in
                    // flight.
                    this.IsConnecting = true;
                }

                // Stored before sending, so ActivateStream and MaybeRaiseStateRestored use this
                // attempt's args.
                this.ConnectArgs = connectArgs;

                // WebSocket comes first in the preference order when allowed; long-polling is
                // always offered as the fallback.
                List<ConnectionType> connectionTypes = new List<ConnectionType>();
                if (!this.DisableWebSockets)
                {
                    connectionTypes.Add(ConnectionType.WebSocket);
                }
                connectionTypes.Add(ConnectionType.LongPolling);

                this.SupportedConnectionTypes = connectionTypes.ToArray();

                // The per-call Synchronous flag wins over the client-wide one; see
                // CheckSynchronous.
                bool synchronous = this.CheckSynchronous(connectArgs.Synchronous);

                ClientRequest cr = new ClientRequest
                {
                    Message = new Message("/meta/handshake")
                    {
                        Version = BayeuxVersion,
                        MinimumVersion = BayeuxMinimumVersion,
                        SupportedConnectionTypes = this.SupportedConnectionTypes,
                        Extensions = connectArgs.Extensions
                    },
                    Callback = this.PerformConnectCallback
                };
                // The previous Ids are sent only when both are present, as Reconnect sets them.
                if (connectArgs.LastClientId != null)
                {
                    if (connectArgs.LastSessionId != null)
                    {
                        cr.Message.LastClientId = connectArgs.LastClientId;
                        cr.Message.LastSessionId = connectArgs.LastSessionId;
                    }
                }
                cr.SetDynamicValue(ArgsKey, connectArgs);
                // The handshake bypasses the queue, which is still closed, and goes straight out
                // on RequestTransfer. A missing RequestTimeout becomes 0, which SendMany replaces
                // with the client's RequestTimeout.
                this.Send(cr, connectArgs.RequestUrl, synchronous, (connectArgs.RequestTimeout != null ? connectArgs.RequestTimeout.Value : 0));
            }
        }

        private void PerformConnectCallback(ClientResponseArgs responseArgs)
        {
            // Handles the handshake reply. On success it records session data and negotiates the
            // transport; on failure it decides whether and when to retry.
            ConnectArgs connectArgs = (ConnectArgs)responseArgs.GetDynamicValue(ArgsKey);
            this.RaiseResponseEvent<ClientConnectResponseArgs>(
                OnConnectResponse,
                new ClientConnectResponseArgs { MethodArgs = connectArgs },
                "OnConnectResponse",
                responseArgs
            );
            // The server-assigned Ids are adopted first, because SendMany stamps ClientId and
            // SessionId on every later message. A missing SessionId keeps the previous value.
            if (responseArgs.Exception == null)
            {
                this.ClientId = (Guid)responseArgs.Response.ClientId;
                Guid? sessionId = responseArgs.Response.SessionId;
                if (sessionId != null)
                {
                    this.SessionId = sessionId.Value;
                }
                // Without ServerTimeout advice, 25000 ms is assumed; this value feeds
                // StreamRequestTimeout.
                int? serverTimeout = responseArgs.Response.ServerTimeout;
                if (serverTimeout != null)
                {
                    this.ServerTimeout = serverTimeout.Value;
                }
                else
                {
                    this.ServerTimeout = 25000;
                }

                // Picks the lowest index in our preference list that the server also supports.
                // E.g. with ours [WebSocket, LongPolling] and the server's [LongPolling,
                // WebSocket], LongPolling matches index 1 and WebSocket index 0, so bestIndex is 0
                // and WebSocket wins. With no overlap bestIndex stays Int32.MaxValue.
                int bestIndex = Int32.MaxValue;

                foreach (ConnectionType srvType in responseArgs.Response.SupportedConnectionTypes)
                {
                    for (int i = 0; i < this.SupportedConnectionTypes.Length; i++)
                    {
                        if (this.SupportedConnectionTypes[i] == srvType)
                        {
                            if (i < bestIndex)
                            {
                                bestIndex = i;
                            }
                            break;
                        }
                    }
                }

                // Int32.MaxValue lies outside the array, so a reply with no common type becomes a
                // failure handled below.
                if (bestIndex < 0 || bestIndex > this.SupportedConnectionTypes.Length)
                {
                    responseArgs.Exception = new Exception("Could not negotiate a connection type with the server.");
                }
                else
                {
                    this.ConnectionType = this.SupportedConnectionTypes[bestIndex];
                }
            }
            // Failure path, reached by a transport error, an unsuccessful reply or a failed
            // negotiation.
            if (responseArgs.Exception != null)
            {
                lock (this.StateLock)
                {
                    this.IsConnecting = false;
                    // IsConnecting is cleared first so a later Connect is not refused. A failed
                    // retry or reconnect after Disconnect ends quietly, while a user-initiated
                    // attempt still reports failure.
                    if (this.DisconnectCalled)
                    {
                        if (connectArgs.IsRetry || connectArgs.IsReconnect)
                        {
                            return;
                        }
                    }
                }

                // Default retry decision by mode: Aggressive always retries, Intelligent retries
                // unless the error code is in 800-899, and any other mode does not. E.g. under
                // Intelligent, code 801 is not retried and 500 is. The OnFailure callback can
                // override the result.
                bool retry = false;
                switch (connectArgs.RetryMode)
                {
                    case ConnectRetryMode.Aggressive:
                        retry = true;
                        break;
                    case ConnectRetryMode.Intelligent:
                        retry = (responseArgs.ErrorCode < 800 || responseArgs.ErrorCode > 899);
                        break;
                }

                // Failure events run before the retry, so the retry is itself a new connect with
                // its own events.
                retry = this.RaiseConnectFailure(connectArgs, responseArgs, retry);
                this.RaiseConnectComplete(connectArgs, responseArgs);

                this.RaiseCompleteEvent<ClientConnectEndArgs>(
                    OnConnectEnd,
                    new ClientConnectEndArgs { MethodArgs = connectArgs },
                    "OnConnectEnd",
                    responseArgs
                );

                // RetryBackoff receives the next index and the previous timeout. A positive result
                // defers the retry by that many milliseconds; zero, a negative value or no backoff
                // function retries at once.
                if (retry)
                {
                    int backoffTimeout = 0;
                    if (connectArgs.RetryBackoff != null)
                    {
                        backoffTimeout = connectArgs.RetryBackoff.Invoke(new BackoffArgs { Index = this.LastBackoffIndex + 1, LastTimeout = this.LastBackoffTimeout });
                    }
                    if (backoffTimeout > 0)
                    {
                        Deferrer.Defer(this.RetryConnectDeferred, backoffTimeout, new DeferredRetryConnectState { ConnectArgs = connectArgs, BackoffTimeout = backoffTimeout });
                    }
                    else
                    {
                        this.RetryConnect(connectArgs, backoffTimeout);
                    }
                }
            }
            else
            {
                // Success resets backoff, so a later run of failures starts again at index 0.
                this.LastBackoffIndex = -1;
                this.LastBackoffTimeout = 0;

                // The replay caches are taken and cleared together. Replayed calls that succeed
                // re-add themselves, because their AutoRebind or AutoResubscribe value is already
                // set.
                List<Extensible> cachedCalls = new List<Extensible>();
                lock (this.ReconnectCacheLock)
                {
                    cachedCalls.AddRange(this.ReconnectCache);
                    this.ReconnectCache.Clear();
                    this.RebindCache.Clear();
                    this.ResubscribeCache.Clear();
                }

                // We want to wait for all the responses to the restore state calls before raising StateRestored
                // PendingRestoreStateCalls is decremented everytime an individual call is restored
                this.PendingRestoreStateCalls = cachedCalls.Count;

                // Replays go through Bind and Subscribe with IsRetry cleared and IsRebind or
                // IsResubscribe set, so their callbacks count down PendingRestoreStateCalls. They
                // wait in the queue until ActivateStream opens it. With nothing cached the count
                // is 0 and OnStateRestored is not raised.
                foreach (Extensible cachedCall in cachedCalls)
                {
                    BindArgs bindArgs = cachedCall as BindArgs;
                    if (bindArgs != null)
                    {
                        bindArgs.IsRetry = false;
                        bindArgs.IsRebind = true;
                        this.Bind(bindArgs);
                        continue;
                    }
                    SubscribeArgs subscribeArgs = cachedCall as SubscribeArgs;
                    if (subscribeArgs != null)
                    {
                        subscribeArgs.IsRetry = false;
                        subscribeArgs.IsResubscribe = true;
                        this.Subscribe(subscribeArgs);
                        continue;
                    }
                }
                // The client is marked connected before the stream starts. If Disconnect was
                // called during the handshake, it is carried out now, and a user-initiated connect
                // also reports failure.
                lock (this.StateLock)
                {
                    this.IsConnecting = false;
                    this.IsConnected = true;
                    if (this.DisconnectCalled)
                    {
                        // StateLock is reentrant, so the nested Disconnect can take it again; it
                        // takes the connected path and queues a /meta/disconnect.
                        this.Disconnect();
                        // Retries and reconnects get no failure report here, matching how they
                        // stop quietly elsewhere after Disconnect.
                        if (!connectArgs.IsRetry && !connectArgs.IsReconnect)
                        {
                            string e = "Client was disconnected while connecting.";
                            responseArgs = new ClientResponseArgs
                            {
                                DynamicProperties = connectArgs.DynamicProperties,
                                Response = new Message("/meta/handshake") {
                                    Extensions = connectArgs.Extensions,
                                    Timestamp = DateTime.UtcNow,
                                    Successful = false,
                                    Error = e
                                },
                                Exception = new Exception(e)
                            };
                            this.RaiseResponseEvent<ClientConnectResponseArgs>(
                                OnConnectResponse,
                                new ClientConnectResponseArgs { MethodArgs = connectArgs },
                                "OnConnectResponse",
                                responseArgs
                            );
                            this.RaiseConnectFailure(connectArgs, responseArgs, false);
                            this.RaiseConnectComplete(connectArgs, responseArgs);
                            this.RaiseCompleteEvent<ClientConnectEndArgs>(
                                OnConnectEnd,
                                new ClientConnectEndArgs { MethodArgs = connectArgs },
                                "OnConnectEnd",
                                responseArgs
                            );
                        }
                        return;
                    }
                }

                // Kept for ActivateStream, which may run later from WebSocketOpenSuccess.
                this.ResponseArgs = responseArgs;

                // A negotiated WebSocket is tried first. If starting it throws, long-polling
                // begins straight away; otherwise activation waits for the open callbacks.
                if (this.ConnectionType == ConnectionType.WebSocket && !this.DisableWebSockets)
                {
                    if (this.TryWebSocket())
                    {
                        // Do nothing, we are activating once a WebSocket is opened
                    }
                    else
                    {
                        this.DoLongPolling();
                    }
                }
                else
                {
                    this.DoLongPolling();
                }
            }
        }

        /// <summary>
        /// Timer callback used when a connect retry has a positive backoff.
        /// </summary>
        private void RetryConnectDeferred(object s) {
            DeferredRetryConnectState state = (DeferredRetryConnectState)s;
            this.RetryConnect(state.ConnectArgs, state.BackoffTimeout);
        }

        private void RetryConnect(ConnectArgs connectArgs, int backoffTimeout)
        {
            // Advances backoff state before reconnecting. E.g. after deferred retries of 1000 and
            // 2000 ms, the next failure passes Index 2 and LastTimeout 2000 to RetryBackoff.
            this.LastBackoffIndex++;
            this.LastBackoffTimeout = backoffTimeout;
            // IsRetry lets PerformConnect and its callback stop quietly if Disconnect is called in
            // the meantime.
            connectArgs.IsRetry = true;
            this.Connect(connectArgs);
        }

        private void DoLongPolling()
        {
            // Serves both as the negotiated transport and as the fallback when a WebSocket cannot
            // open. A new HTTP transfer replaces any earlier stream transfer.
            this.ConnectionType = ConnectionType.LongPolling;
            this.StreamRequestTransfer = MessageTransferFactory.GetHttpMessageTransfer();
            this.ActivateStream(this.ConnectArgs, this.ResponseArgs);
        }

        private void WebSocketOpenSuccess(WebSocketOpenSuccessArgs e)
        {
            // For the WebSocket path, activation happens only here, after the socket is open.
            this.WebSocketOpened = true;
            this.ActivateStream(this.ConnectArgs, this.ResponseArgs);
        }

        private void WebSocketOpenFailure(WebSocketOpenFailureArgs e)
        {
            // A socket that opened before and then failed is retried with a new socket; one that
            // never opened falls back to long-polling.
            if (this.WebSocketOpened)
            {
                if (this.TryWebSocket())
                {
                    // Do nothing, we are reactivating once a WebSocket is opened
                }
                else
                {
                    this.DoLongPolling();
                }
            }
            else
            {
                this.DoLongPolling();
            }
        }

        private void WebSocketStreamFailure(WebSocketStreamFailureArgs e)
        {
            // Turns a socket stream error into a failed poll result without Responses, so
            // StreamCallback reconnects. DynamicProperties come from the handshake result, which
            // carries the ConnectArgs under ArgsKey, so StreamCallback can read them.
            this.StreamCallback(
                new ClientResponseArgs
                {
                    DynamicProperties = this.ResponseArgs.DynamicProperties,
                    Exception = new Exception(string.Format("WebSocket stream error. {0}", e.Exception.Message))
                }
            );
        }

        private bool TryWebSocket()
        {
            try
            {
                // The socket URL gets the same query parameters as HTTP requests.
                string url = this.ProcessRequestUrl(this.StreamRequestUrl);
                WebSocketMessageTransfer webSocketTransfer = MessageTransferFactory.GetWebSocketMessageTransfer(url);
                // As with HTTP polls, the socket handshake is limited by RequestTimeout and the
                // stream by StreamRequestTimeout.
                webSocketTransfer.HandshakeTimeout = this.RequestTimeout;
                webSocketTransfer.StreamTimeout = this.StreamRequestTimeout;
                webSocketTransfer.OnRequestCreated = this.InternalOnHttpRequestCreated;
                webSocketTransfer.OnResponseReceived = this.InternalOnHttpResponseReceived;
                webSocketTransfer.OnOpenSuccess = this.WebSocketOpenSuccess;
                webSocketTransfer.OnOpenFailure = this.WebSocketOpenFailure;
                webSocketTransfer.OnStreamFailure = this.WebSocketStreamFailure;
                webSocketTransfer.Sender = this;
                // The transport fields switch before Open, so stream polls sent after the open
                // callback use the socket.
                this.ConnectionType = ConnectionType.WebSocket;
                this.StreamRequestTransfer = webSocketTransfer;
                webSocketTransfer.Open(this.CreateHeaders());
                return true;
            }
            catch (Exception)
            {
                // Any exception while building or opening the socket returns false, and callers
                // fall back to long-polling.
                return false;
            }
        }

        /// <summary>
        /// Reports connect success only once the stream transport is ready. It then opens the
        /// queue, flushing everything queued meanwhile, including replayed binds and subscribes,
        /// and sends the first poll.
        /// </summary>
        private void ActivateStream(ConnectArgs connectArgs, ClientResponseArgs responseArgs)
        {
            // The success and complete events read the saved fields; the parameters feed only the
            // end event.
            this.RaiseConnectSuccess(this.ConnectArgs, this.ResponseArgs);
            this.RaiseConnectComplete(this.ConnectArgs, this.ResponseArgs);
            this.RaiseCompleteEvent<ClientConnectEndArgs>(
                OnConnectEnd,
                new ClientConnectEndArgs { MethodArgs = connectArgs },
                "OnConnectEnd",
                responseArgs
            );
            // Opening the queue here lets requests made before or during the handshake go out.
            this.ProcessQueue(true);
            // The first poll carries no acknowledgement.
            this.Stream(this.ConnectArgs, false);
        }

        #endregion

        #region Disconnect Methods

        /// <summary>
        /// Disconnects the client from the server. This may be called at any time.
        /// </summary>
        public Client Disconnect()
        {
            return this.Disconnect(new DisconnectArgs());
        }

        /// <summary>
        /// Disconnects the client from the server. This may be called at any time.
        /// </summary>
        public Client Disconnect(DisconnectArgs disconnectArgs)
        {
            this.PerformDisconnect(disconnectArgs);
            return this;
        }

        private void PerformDisconnect(DisconnectArgs disconnectArgs)
        {
            // A static OnDisconnectRequest handler can cancel; then DisconnectCalled is not set
            // and nothing else happens.
            if (this.RaiseRequestEvent<ClientDisconnectRequestArgs>(
                OnDisconnectRequest,
                new ClientDisconnectRequestArgs { MethodArgs = disconnectArgs },
                "OnDisconnectRequest"
            ))
            {
                lock (this.StateLock)
                {
                    // Set first on every remaining path, so retries, reconnects and stream results
                    // stop even when no request is sent.
                    this.DisconnectCalled = true;
                    // When not connected, or still handshaking, an immediate successful disconnect
                    // is reported without contacting the server. A handshake still in progress
                    // sees DisconnectCalled when it ends and disconnects then if it succeeded.
                    if (!this.IsConnected || this.IsConnecting)
                    {
                        ClientResponseArgs responseArgs = new ClientResponseArgs
                        {
                            DynamicProperties = disconnectArgs.DynamicProperties,
                            Response = new Message("/meta/handshake") {
                                Extensions = disconnectArgs.Extensions,
                                Timestamp = DateTime.UtcNow,
                                Successful = true
                            }
                        };
                        this.RaiseResponseEvent<ClientDisconnectResponseArgs>(
                            OnDisconnectResponse,
                            new ClientDisconnectResponseArgs { MethodArgs = disconnectArgs },
                            "OnDisconnectResponse",
                            responseArgs
                        );
                        this.RaiseDisconnectComplete(disconnectArgs, responseArgs);
                        this.RaiseCompleteEvent<ClientDisconnectEndArgs>(
                            OnDisconnectEnd,
                            new ClientDisconnectEndArgs { MethodArgs = disconnectArgs },
                            "OnDisconnectEnd",
                            responseArgs
                        );
                        return;
                    }
                    else if (this.IsDisconnecting)
                    {
                        // A second disconnect while one is in flight fails with this message.
                        string e = "Client is already disconnecting.";

                        ClientResponseArgs responseArgs = new ClientResponseArgs
                        {
                            DynamicProperties = disconnectArgs.DynamicProperties,
                            Response = new Message("/meta/handshake") {
                                Extensions = disconnectArgs.Extensions,
                                Timestamp = DateTime.UtcNow,
                                Successful = false,
                                Error = e
                            },
                            Exception = new Exception(e)
                        };
                        this.RaiseResponseEvent<ClientDisconnectResponseArgs>(
                            OnDisconnectResponse,
                            new ClientDisconnectResponseArgs { MethodArgs = disconnectArgs },
                            "OnDisconnectResponse",
                            responseArgs
                        );
                        this.RaiseDisconnectComplete(disconnectArgs, responseArgs);
                        this.RaiseCompleteEvent<ClientDisconnectEndArgs>(
                            OnDisconnectEnd,
                            new ClientDisconnectEndArgs { MethodArgs = disconnectArgs },
                            "OnDisconnectEnd",
                            responseArgs
                        );
                        return;
                    }
                    // Set under StateLock, so StreamCallback ignores poll results from now on.
                    this.IsDisconnecting = true;
                }

                bool synchronous = this.CheckSynchronous(disconnectArgs.Synchronous);

                ClientRequest cr = new ClientRequest
                {
                    Message = new Message("/meta/disconnect")
                    {
                        Extensions = disconnectArgs.Extensions
                    },
                    Callback = this.PerformDisconnectCallback
                };
                cr.SetDynamicValue(ArgsKey, disconnectArgs);

                // Unlike the handshake, the disconnect goes through the queue. It follows requests
                // already queued and waits while a batch is open or the queue is closed.
                this.AddToQueue(cr, disconnectArgs.RequestUrl, synchronous, (disconnectArgs.RequestTimeout != null ? disconnectArgs.RequestTimeout.Value : 0));

                this.ProcessQueue(false);
            }
        }

        /// <summary>
        /// Runs whether the server accepted the disconnect or the request failed. It raises forced
        /// unsubscribe and unbind events, clears local state, shuts down both transfers with errors
        /// ignored, and then raises the complete and end events.
        /// </summary>
        private void PerformDisconnectCallback(ClientResponseArgs responseArgs)
        {
            DisconnectArgs disconnectArgs = (DisconnectArgs)responseArgs.GetDynamicValue(ArgsKey);
            this.RaiseResponseEvent<ClientDisconnectResponseArgs>(
                OnDisconnectResponse,
                new ClientDisconnectResponseArgs { MethodArgs = disconnectArgs },
                "OnDisconnectResponse",
                responseArgs
            );
            // Forced events come before the clear because they enumerate the current subscriptions
            // and bindings.
            this.RaiseForcedUnsubscribes(disconnectArgs, responseArgs);
            this.RaiseForcedUnbinds(disconnectArgs, responseArgs);
            // IsConnected, IsDisconnecting and WebSocketOpened are reset together. ReconnectCache
            // is left as it is, so a later Connect replays the cached binds and subscribes.
            lock (this.StateLock)
            {
                this.ClearBoundRecords();
                this.ClearSubscribedChannels();
                this.IsDisconnecting = false;
                this.IsConnected = false;
                this.WebSocketOpened = false;
            }
            // Shutdown failures are swallowed so the complete and end events still fire.
            try
            {
                if (this.RequestTransfer != null)
                {
                    this.RequestTransfer.Shutdown();
                }
                if (this.StreamRequestTransfer != null)
                {
                    this.StreamRequestTransfer.Shutdown();
                }
            }
            catch (Exception)
            {
            }
            this.RaiseDisconnectComplete(disconnectArgs, responseArgs);

            // Closing the queue holds later calls until the next handshake activates it.
            lock (this.QueueLock)
            {
                this.QueueActivated = false;
            }

            this.RaiseCompleteEvent<ClientDisconnectEndArgs>(
                OnDisconnectEnd,
                new ClientDisconnectEndArgs { MethodArgs = disconnectArgs },
                "OnDisconnectEnd",
                responseArgs
            );
        }

        #endregion

        #region Bind Methods

        /// <summary>
        /// Bind records to the connected client on the server. This may only be called when the client is connected.
        /// </summary>
        public Client Bind(BindArgs bindArgs)
        {
            // Every record is checked before anything is queued, so one bad record throws and
            // nothing is sent; an empty array also throws.
            if (bindArgs.Records == null || bindArgs.Records.Length == 0)
            {
                throw new Exception("records cannot be null.");
            }
            foreach (Record record in bindArgs.Records)
            {
                if (record.Key == null)
                {
                    throw new Exception("key cannot be null.");
                }
                if (record.ValueJson == null)
                {
                    throw new Exception("valueJson cannot be null.");
                }
            }
            this.PerformBind(bindArgs);
            return this;
        }

        private void PerformBind(BindArgs bindArgs)
        {
            // Left unset, auto-rebind is on for calls from application code and off for calls made
            // inside a client callback, such as a bind issued from a receive handler. Retries and
            // replays keep the value already set.
            if (bindArgs.AutoRebind == null)
            {
                bindArgs.AutoRebind = !this.InCallback();
            }
            // A static OnBindRequest handler can cancel the bind before it is queued.
            if (this.RaiseRequestEvent<ClientBindRequestArgs>(
                OnBindRequest,
                new ClientBindRequestArgs { MethodArgs = bindArgs },
                "OnBindRequest"
            ))
            {
                bool synchronous = this.CheckSynchronous(bindArgs.Synchronous);

                ClientRequest cr = new ClientRequest
                {
                    Message = new Message("/meta/bind")
                    {
                        Validate = false,
                        Records = bindArgs.Records,
                        Extensions = bindArgs.Extensions
                    },
                    Callback = this.PerformBindCallback
                };
                cr.SetDynamicValue(ArgsKey, bindArgs);

                // Queued rather than sent: the request waits before the first successful handshake
                // or while a batch is open, and otherwise ProcessQueue sends it at once.
                this.AddToQueue(cr, bindArgs.RequestUrl, synchronous, (bindArgs.RequestTimeout != null ? bindArgs.RequestTimeout.Value : 0));

                this.ProcessQueue(false);
            }
        }

        private void PerformBindCallback(ClientResponseArgs responseArgs)
        {
            // Completes a bind, either with failure events and an optional retry, or with a cache
            // update, local records and success events.
            BindArgs bindArgs = (BindArgs)responseArgs.GetDynamicValue(ArgsKey);
            this.RaiseResponseEvent<ClientBindResponseArgs>(
                OnBindResponse,
                new ClientBindResponseArgs { MethodArgs = bindArgs },
                "OnBindResponse",
                responseArgs
            );
            if (responseArgs.Exception != null)
            {
                // A retry needs OnFailure to set Retry. The retried Bind keeps IsRebind, so a
                // rebind counts toward state restoration only when it finally succeeds or stops
                // retrying.
                bool retry = this.RaiseBindFailure(bindArgs, responseArgs, false);
                this.RaiseBindComplete(bindArgs, responseArgs);

                this.RaiseCompleteEvent<ClientBindEndArgs>(
                    OnBindEnd,
                    new ClientBindEndArgs { MethodArgs = bindArgs },
                    "OnBindEnd",
                    responseArgs
                );

                if (retry)
                {
                    bindArgs.IsRetry = true;
                    this.Bind(bindArgs);
                }
                else if (bindArgs.IsRebind)
                {
                    // A rebind that gives up still counts down, so OnStateRestored is not blocked
                    // by one failed replay.
                    this.MaybeRaiseStateRestored();
                }
            }
            else
            {
                // Cached for replay only when auto-rebind is on, with each record key the server
                // confirmed pointing at these args. A key bound again later points at the newer
                // args.
                if (bindArgs.AutoRebind != null && bindArgs.AutoRebind.Value == true)
                {
                    lock (this.ReconnectCacheLock)
                    {
                        this.ReconnectCache.Add(bindArgs);
                        foreach (Record record in responseArgs.Response.Records)
                        {
                            this.RebindCache[record.Key] = bindArgs;
                        }
                    }
                }

                // BoundRecords is updated before the success events, so GetBoundRecords inside a
                // handler already shows the new records.
                this.AddBoundRecords(responseArgs.Response.Records);

                this.RaiseBindSuccess(bindArgs, responseArgs);
                this.RaiseBindComplete(bindArgs, responseArgs);

                this.RaiseCompleteEvent<ClientBindEndArgs>(
                    OnBindEnd,
                    new ClientBindEndArgs { MethodArgs = bindArgs },
                    "OnBindEnd",
                    responseArgs
                );

                if (bindArgs.IsRebind)
                {
                    this.MaybeRaiseStateRestored();
                }
            }
        }

        private void AddBoundRecords(Record[] records)
        {
            // Adds or replaces records by key.
            lock (this.BoundRecordsLock)
            {
                foreach (Record record in records)
                {
                    this.BoundRecords[record.Key] = record;
                }
            }
        }

        private void ClearBoundRecords()
        {
            lock (this.BoundRecordsLock)
            {
                this.BoundRecords.Clear();
            }
        }

        #endregion

        #region Unbind Methods

        /// <summary>
        /// Unbind records from the connected client on the server. This may only be called when the client is connected.
        /// </summary>
        public Client Unbind(UnbindArgs unbindArgs)
        {
            // Every key is checked up front; record values are not needed to unbind.
            if (unbindArgs.Records == null || unbindArgs.Records.Length == 0)
            {
                throw new Exception("records cannot be null.");
            }
            foreach (Record record in unbindArgs.Records)
            {
                if (record.Key == null)
                {
                    throw new Exception("key cannot be null.");
                }
            }
            this.PerformUnbind(unbindArgs);
            return this;
        }

        private void PerformUnbind(UnbindArgs unbindArgs)
        {
            // A static OnUnbindRequest handler can cancel the unbind before it is queued.
            if (this.RaiseRequestEvent<ClientUnbindRequestArgs>(
                OnUnbindRequest,
                new ClientUnbindRequestArgs { MethodArgs = unbindArgs },
                "OnUnbindRequest"
            ))
            {
                bool synchronous = this.CheckSynchronous(unbindArgs.Synchronous);

                ClientRequest cr = new ClientRequest
                {
                    Message = new Message("/meta/unbind")
                    {
                        Validate = false,
                        Records = unbindArgs.Records,
                        Extensions = unbindArgs.Extensions
                    },
                    Callback = this.PerformUnbindCallback
                };
                cr.SetDynamicValue(ArgsKey, unbindArgs);

                this.AddToQueue(cr, unbindArgs.RequestUrl, synchronous, (unbindArgs.RequestTimeout != null ? unbindArgs.RequestTimeout.Value : 0));

                this.ProcessQueue(false);
            }
        }

        private void PerformUnbindCallback(ClientResponseArgs responseArgs)
        {
            UnbindArgs unbindArgs = (UnbindArgs)responseArgs.GetDynamicValue(ArgsKey);
            this.RaiseResponseEvent<ClientUnbindResponseArgs>(
                OnUnbindResponse,
                new ClientUnbindResponseArgs { MethodArgs = unbindArgs },
                "OnUnbindResponse",
                responseArgs
            );
            // A failed unbind changes neither the caches nor BoundRecords. A retry re-enters
            // Unbind with IsRetry set.
            if (responseArgs.Exception != null)
            {
                bool retry = this.RaiseUnbindFailure(unbindArgs, responseArgs, false);
                this.RaiseUnbindComplete(unbindArgs, responseArgs, false);

                this.RaiseCompleteEvent<ClientUnbindEndArgs>(
                    OnUnbindEnd,
                    new ClientUnbindEndArgs { MethodArgs = unbindArgs },
                    "OnUnbindEnd",
                    responseArgs
                );

                if (retry)
                {
                    unbindArgs.IsRetry = true;
                    this.Unbind(unbindArgs);
                }
            }
            else
            {
                // Confirmed keys are trimmed from their cached bind args so a reconnect does not
                // rebind them. E.g. args that bound keys a and b become [b] once a is unbound.
                // After b is unbound too, no RebindCache entry points at those args and they leave
                // ReconnectCache.
                lock (this.ReconnectCacheLock)
                {
                    foreach (Record record in responseArgs.Response.Records)
                    {
                        BindArgs cacheBindArgs = null;
                        if (!this.RebindCache.TryGetValue(record.Key, out cacheBindArgs))
                        {
                            cacheBindArgs = null;
                        }
                        if (cacheBindArgs != null)
                        {
                            List<Record> cacheRecords = new List<Record>(cacheBindArgs.Records);
                            // Removes every record with the key, stepping i back after a removal
                            // so the element that moved into slot i is checked.
                            for (int i = 0; i < cacheRecords.Count; i++)
                            {
                                if (cacheRecords[i].Key == record.Key)
                                {
                                    cacheRecords.RemoveAt(i);
                                    i--;
                                }
                            }
                            // The cached args are changed in place, so the replayed Bind sends the
                            // trimmed list.
                            cacheBindArgs.Records = cacheRecords.ToArray();
                            this.RebindCache.Remove(record.Key);
                            if (!this.RebindCache.ContainsValue(cacheBindArgs))
                            {
                                this.ReconnectCache.Remove(cacheBindArgs);
                            }
                        }
                    }
                }

                // Local records are removed before the success events, so handlers see the new
                // state.
                this.RemoveBoundRecords(responseArgs.Response.Records);

                this.RaiseUnbindSuccess(unbindArgs, responseArgs, false);
                this.RaiseUnbindComplete(unbindArgs, responseArgs, false);

                this.RaiseCompleteEvent<ClientUnbindEndArgs>(
                    OnUnbindEnd,
                    new ClientUnbindEndArgs { MethodArgs = unbindArgs },
                    "OnUnbindEnd",
                    responseArgs
                );
            }
        }

        private void RemoveBoundRecords(Record[] records)
        {
            lock (this.BoundRecordsLock)
            {
                foreach (Record record in records)
                {
                    this.BoundRecords.Remove(record.Key);
                }
            }
        }

        #endregion

        #region Subscribe Methods

        /// <summary>
        /// Subscribe to one or more channels, while passing a delegate to receive messages published to these channels. This may only be called when the client is connected.
        /// </summary>
        public Client Subscribe(SubscribeArgs subscribeArgs)
        {
            // Channels must be non-empty. A missing OnReceive becomes ReceiveSink, which only
            // logs. A null tag becomes the empty tag, so cache keys and handler maps agree with
            // Unsubscribe and SetCustomOnReceive.
            if (subscribeArgs.Channels == null || subscribeArgs.Channels.Length == 0)
            {
                throw new Exception("channels cannot be null.");
            }
            if (subscribeArgs.OnReceive == null)
            {
                subscribeArgs.OnReceive = this.ReceiveSink;
            }
            if (subscribeArgs.Tag == null)
            {
                subscribeArgs.Tag = string.Empty;
            }
            this.PerformSubscribe(subscribeArgs);
            return this;
        }

        /// <summary>
        /// Handler of last resort: because a handler now exists, matching messages are logged
        /// instead of parked in PendingReceives.
        /// </summary>
        private void ReceiveSink(SubscribeReceiveArgs e)
        {
            Log.Warn("Received message on channel with no receive handler.");
        }

        private void PerformSubscribe(SubscribeArgs subscribeArgs)
        {
            // Same defaulting as PerformBind: auto-resubscribe is off when called from inside a
            // client callback.
            if (subscribeArgs.AutoResubscribe == null)
            {
                subscribeArgs.AutoResubscribe = !this.InCallback();
            }
            if (this.RaiseRequestEvent<ClientSubscribeRequestArgs>(
                OnSubscribeRequest,
                new ClientSubscribeRequestArgs { MethodArgs = subscribeArgs },
                "OnSubscribeRequest"
            ))
            {
                bool synchronous = this.CheckSynchronous(subscribeArgs.Synchronous);

                ClientRequest cr = new ClientRequest
                {
                    Message = new Message("/meta/subscribe")
                    {
                        Validate = false,
                        Channels = subscribeArgs.Channels,
                        Extensions = subscribeArgs.Extensions
                    },
                    Callback = this.PerformSubscribeCallback
                };
                cr.SetDynamicValue(ArgsKey, subscribeArgs);

                // Queued like other requests; see PerformBind.
                this.AddToQueue(cr, subscribeArgs.RequestUrl, synchronous, (subscribeArgs.RequestTimeout != null ? subscribeArgs.RequestTimeout.Value : 0));

                this.ProcessQueue(false);
            }
        }

        private void PerformSubscribeCallback(ClientResponseArgs responseArgs)
        {
            // Completes a subscribe, either with failure events and an optional retry, or with
            // caching, local registration and success events.
            SubscribeArgs subscribeArgs = (SubscribeArgs)responseArgs.GetDynamicValue(ArgsKey);
            this.RaiseResponseEvent<ClientSubscribeResponseArgs>(
                OnSubscribeResponse,
                new ClientSubscribeResponseArgs { MethodArgs = subscribeArgs },
                "OnSubscribeResponse",
                responseArgs
            );
            if (responseArgs.Exception != null)
            {
                // A retry requires OnFailure to set Retry. Resubscribes count toward state
                // restoration only on their final outcome.
                bool retry = this.RaiseSubscribeFailure(subscribeArgs, responseArgs, false);
                this.RaiseSubscribeComplete(subscribeArgs, responseArgs);

                this.RaiseCompleteEvent<ClientSubscribeEndArgs>(
                    OnSubscribeEnd,
                    new ClientSubscribeEndArgs { MethodArgs = subscribeArgs },
                    "OnSubscribeEnd",
                    responseArgs
                );

                if (retry)
                {
                    subscribeArgs.IsRetry = true;
                    this.Subscribe(subscribeArgs);
                }
                else if (subscribeArgs.IsResubscribe)
                {
                    this.MaybeRaiseStateRestored();
                }
            }
            else
            {
                // Cached per confirmed channel under the key built from the requested tag, so an
                // Unsubscribe with the same tag finds it.
                if (subscribeArgs.AutoResubscribe != null && subscribeArgs.AutoResubscribe.Value == true)
                {
                    lock (this.ReconnectCacheLock)
                    {
                        this.ReconnectCache.Add(subscribeArgs);
                        foreach (string channel in responseArgs.Response.Channels)
                        {
                            this.ResubscribeCache[GetSubscribeKey(channel, subscribeArgs.Tag)] = subscribeArgs;
                        }
                    }
                }
                // Dynamic properties are stored here under the requested tag, and
                // AddSubscribedOnReceive below stores them again under the reply's tag.
                lock (this.SubscribedOnReceivesLock)
                {
                    foreach (string channel in responseArgs.Response.Channels)
                    {
                        this.SubscribedDynamicProperties[GetSubscribeKey(channel, subscribeArgs.Tag)] = subscribeArgs.DynamicProperties;
                    }
                }

                // The channel list and the handler map are keyed by the tag in the server's reply.
                this.AddSubscribedChannels(
                    responseArgs.Response.Tag,
                    responseArgs.Response.Channels
                );

                this.RaiseSubscribeSuccess(subscribeArgs, responseArgs);
                this.RaiseSubscribeComplete(subscribeArgs, responseArgs);

                // The handler is registered after the success and complete events. Registration
                // immediately replays parked messages for these channels to it, and the returned
                // delay is discarded.
                this.AddSubscribedOnReceive(
                    responseArgs.Response.Tag,
                    responseArgs.Response.Channels,
                    subscribeArgs.OnReceive,
                    subscribeArgs.DynamicProperties,
                    this.LastInterval
                );

                this.RaiseCompleteEvent<ClientSubscribeEndArgs>(
                    OnSubscribeEnd,
                    new ClientSubscribeEndArgs { MethodArgs = subscribeArgs },
                    "OnSubscribeEnd",
                    responseArgs
                );

                // IsResubscribe is set only on replays, so ordinary subscribes never touch the
                // restore counter.
                if (subscribeArgs.IsResubscribe)
                {
                    this.MaybeRaiseStateRestored();
                }
            }
        }

        private void AddSubscribedChannels(string tag, string[] channels)
        {
            lock (this.SubscribedChannelsLock)
            {
                Dictionary<string, object> channelList = null;
                if (!this.SubscribedChannels.TryGetValue(tag, out channelList))
                {
                    channelList = new Dictionary<string, object>();
                    this.SubscribedChannels[tag] = channelList;
                }
                foreach (string channel in channels)
                {
                    // Channels already present are left as they are, so subscribing twice does not
                    // duplicate them in GetSubscribedChannels.
                    if (!channelList.ContainsKey(channel))
                    {
                        channelList[channel] = new object();
                    }
                }
            }
        }

        private void ClearSubscribedChannels()
        {
            lock (this.SubscribedChannelsLock)
            {
                this.SubscribedChannels.Clear();
            }
        }

        private int AddSubscribedOnReceive(string tag, string[] channels, SingleAction<SubscribeReceiveArgs> onReceive, Dictionary<string, object> dynamicProperties, int reconnectAfter)
        {
            // Registers the same handler for each channel under the tag, replacing any earlier
            // handler for that tag and channel. Parked messages are then replayed while the lock
            // is still held, and the method returns the delay after those deliveries.
            lock (this.SubscribedOnReceivesLock)
            {
                Dictionary<string, SingleAction<SubscribeReceiveArgs>> onReceives = null;
                if (!this.SubscribedOnReceives.TryGetValue(tag, out onReceives))
                {
                    onReceives = new Dictionary<string, SingleAction<SubscribeReceiveArgs>>();
                    this.SubscribedOnReceives[tag] = onReceives;
                }
                foreach (string channel in channels)
                {
                    onReceives[channel] = onReceive;
                    this.SubscribedDynamicProperties[GetSubscribeKey(channel, tag)] = dynamicProperties;
                }
                reconnectAfter = this.ProcessPendingReceives(channels, reconnectAfter);
            }
            return reconnectAfter;
        }

        private int ProcessPendingReceives(string[] channels, int reconnectAfter)
        {
            // Each channel's parked list is removed before replay, so messages that still find no
            // handler are parked in a new list instead of the one being iterated. The nested
            // ReceiveMessage takes this lock again, which C# allows because locks are reentrant.
            // Handlers replayed here run while the lock is held.
            lock (this.SubscribedOnReceivesLock)
            {
                foreach (string channel in channels)
                {
                    List<Message> messages = null;
                    if (this.PendingReceives.TryGetValue(channel, out messages))
                    {
                        this.PendingReceives.Remove(channel);
                    }
                    if (messages != null)
                    {
                        foreach (Message message in messages)
                        {
                            reconnectAfter = this.ReceiveMessage(message, reconnectAfter);
                        }
                    }
                }
            }
            return reconnectAfter;
        }

        #endregion

        #region Unsubscribe Methods

        /// <summary>
        /// Unsubscribe one or more channels. This may only be called when the client is connected.
        /// </summary>
        public Client Unsubscribe(UnsubscribeArgs unsubscribeArgs)
        {
            if (unsubscribeArgs.Channels == null || unsubscribeArgs.Channels.Length == 0)
            {
                throw new Exception("channels cannot be null.");
            }
            // Same checks as Subscribe; the tag defaults to empty so the same resubscribe keys are
            // found.
            if (unsubscribeArgs.Tag == null)
            {
                unsubscribeArgs.Tag = string.Empty;
            }
            this.PerformUnsubscribe(unsubscribeArgs);
            return this;
        }

        private void PerformUnsubscribe(UnsubscribeArgs unsubscribeArgs)
        {
            // A static OnUnsubscribeRequest handler can cancel the unsubscribe before it is
            // queued.
            if (this.RaiseRequestEvent<ClientUnsubscribeRequestArgs>(
                OnUnsubscribeRequest,
                new ClientUnsubscribeRequestArgs { MethodArgs = unsubscribeArgs },
                "OnUnsubscribeRequest"
            ))
            {
                bool synchronous = this.CheckSynchronous(unsubscribeArgs.Synchronous);

                ClientRequest cr = new ClientRequest
                {
                    Message = new Message("/meta/unsubscribe")
                    {
                        Validate = false,
                        Channels = unsubscribeArgs.Channels,
                        Extensions = unsubscribeArgs.Extensions
                    },
                    Callback = this.PerformUnsubscribeCallback
                };
                cr.SetDynamicValue(ArgsKey, unsubscribeArgs);

                this.AddToQueue(cr, unsubscribeArgs.RequestUrl, synchronous, (unsubscribeArgs.RequestTimeout != null ? unsubscribeArgs.RequestTimeout.Value : 0));

                this.ProcessQueue(false);
            }
        }

        private void PerformUnsubscribeCallback(ClientResponseArgs responseArgs)
        {
            UnsubscribeArgs unsubscribeArgs = (UnsubscribeArgs)responseArgs.GetDynamicValue(ArgsKey);
            this.RaiseResponseEvent<ClientUnsubscribeResponseArgs>(
                OnUnsubscribeResponse,
                new ClientUnsubscribeResponseArgs { MethodArgs = unsubscribeArgs },
                "OnUnsubscribeResponse",
                responseArgs
            );
            if (responseArgs.Exception != null)
            {
                bool retry = this.RaiseUnsubscribeFailure(unsubscribeArgs, responseArgs, false);
                this.RaiseUnsubscribeComplete(unsubscribeArgs, responseArgs, false);

                this.RaiseCompleteEvent<ClientUnsubscribeEndArgs>(
                    OnUnsubscribeEnd,
                    new ClientUnsubscribeEndArgs { MethodArgs = unsubscribeArgs },
                    "OnUnsubscribeEnd",
                    responseArgs
                );

                // A retry re-enters Unsubscribe with IsRetry set; a failure leaves the caches and
                // local subscriptions unchanged.
                if (retry)
                {
                    unsubscribeArgs.IsRetry = true;
                    this.Unsubscribe(unsubscribeArgs);
                }
            }
            else
            {
                // Each confirmed channel is removed from its cached subscribe args, found through
                // the unsubscribe's tag, and args left with no ResubscribeCache entry leave
                // ReconnectCache. E.g. args for /a and /b under the empty tag become [/b] after /a
                // is unsubscribed, and they stay cached.
                lock (this.ReconnectCacheLock)
                {
                    foreach (string channel in responseArgs.Response.Channels)
                    {
                        SubscribeArgs cacheSubscribeArgs = null;
                        string key = GetSubscribeKey(channel, unsubscribeArgs.Tag);
                        if (!this.ResubscribeCache.TryGetValue(key, out cacheSubscribeArgs))
                        {
                            cacheSubscribeArgs = null;
                        }
                        if (cacheSubscribeArgs != null)
                        {
                            // List.Remove drops only the first matching channel name.
                            List<string> cacheChannels = new List<string>(cacheSubscribeArgs.Channels);
                            cacheChannels.Remove(channel);
                            cacheSubscribeArgs.Channels = cacheChannels.ToArray();
                            this.ResubscribeCache.Remove(key);
                            if (!this.ResubscribeCache.ContainsValue(cacheSubscribeArgs))
                            {
                                this.ReconnectCache.Remove(cacheSubscribeArgs);
                            }
                        }
                    }
                }

                // Local state uses the tag from the server's reply. The handler entry for each
                // channel is removed along with its stored dynamic properties.
                this.RemoveSubscribedChannels(
                    responseArgs.Response.Tag,
                    responseArgs.Response.Channels
                );
                this.RemoveSubscribedOnReceive(
                    responseArgs.Response.Tag,
                    responseArgs.Response.Channels
                );

                this.RaiseUnsubscribeSuccess(unsubscribeArgs, responseArgs, false);
                this.RaiseUnsubscribeComplete(unsubscribeArgs, responseArgs, false);

                this.RaiseCompleteEvent<ClientUnsubscribeEndArgs>(
                    OnUnsubscribeEnd,
                    new ClientUnsubscribeEndArgs { MethodArgs = unsubscribeArgs },
                    "OnUnsubscribeEnd",
                    responseArgs
                );
            }
        }

        private void RemoveSubscribedChannels(string tag, string[] channels)
        {
            lock (this.SubscribedChannelsLock)
            {
                // An unknown tag is ignored, and a tag left with no channels is removed.
                Dictionary<string, object> channelList = null;
                if (this.SubscribedChannels.TryGetValue(tag, out channelList))
                {
                    foreach (string channel in channels)
                    {
                        channelList.Remove(channel);
                    }
                    if (channelList.Count == 0)
                    {
                        this.SubscribedChannels.Remove(tag);
                    }
                }
            }
        }

        private void RemoveSubscribedOnReceive(string tag, string[] channels)
        {
            lock (this.SubscribedOnReceivesLock)
            {
                // Same cleanup for handlers: an unknown tag is ignored, and an emptied tag is
                // removed.
                Dictionary<string, SingleAction<SubscribeReceiveArgs>> onReceives = null;
                if (this.SubscribedOnReceives.TryGetValue(tag, out onReceives))
                {
                    foreach (string channel in channels)
                    {
                        onReceives.Remove(channel);
                        this.SubscribedDynamicProperties.Remove(GetSubscribeKey(channel, tag));
                    }
                    if (onReceives.Count == 0)
                    {
                        this.SubscribedOnReceives.Remove(tag);
                    }
                }
            }
        }

        #endregion

        #region Publish Methods

        /// <summary>
        /// Publish data to a channel. This will be received by all other clients that are subscribed to this channel. This may only be called when the client is connected.
        /// </summary>
        public Client Publish(PublishArgs publishArgs)
        {
            // Both checks use IsNullOrEmpty, so an empty channel or empty data also throws.
            if (string.IsNullOrEmpty(publishArgs.Channel))
            {
                throw new Exception("channel cannot be null.");
            }
            if (string.IsNullOrEmpty(publishArgs.DataJson))
            {
                throw new Exception("dataJson cannot be null.");
            }
            this.PerformPublish(publishArgs);
            return this;
        }

        private void PerformPublish(PublishArgs publishArgs)
        {
            // A static OnPublishRequest handler can cancel the publish before it is queued.
            if (this.RaiseRequestEvent<ClientPublishRequestArgs>(
                OnPublishRequest,
                new ClientPublishRequestArgs { MethodArgs = publishArgs },
                "OnPublishRequest"
            ))
            {
                bool synchronous = this.CheckSynchronous(publishArgs.Synchronous);

                // The message is sent on the target channel itself, with the data as raw JSON.
                ClientRequest cr = new ClientRequest
                {
                    Message = new Message(publishArgs.Channel)
                              {
                                  Validate = false,
                                  DataJson = publishArgs.DataJson,
                                  Extensions = publishArgs.Extensions
                              },
                    Callback = this.PerformPublishCallback
                };
                cr.SetDynamicValue(ArgsKey, publishArgs);

                this.AddToQueue(cr, publishArgs.RequestUrl, synchronous, (publishArgs.RequestTimeout != null ? publishArgs.RequestTimeout.Value : 0));

                this.ProcessQueue(false);
            }
        }

        private void PerformPublishCallback(ClientResponseArgs responseArgs)
        {
            PublishArgs publishArgs = (PublishArgs)responseArgs.GetDynamicValue(ArgsKey);
            this.RaiseResponseEvent<ClientPublishResponseArgs>(
                OnPublishResponse,
                new ClientPublishResponseArgs { MethodArgs = publishArgs },
                "OnPublishResponse",
                responseArgs
            );
            // Publish, notify and service keep no local state, so their callbacks only raise
            // events and optionally retry.
            if (responseArgs.Exception != null)
            {
                bool retry = this.RaisePublishFailure(publishArgs, responseArgs, false);

                this.RaisePublishComplete(publishArgs, responseArgs);

                this.RaiseCompleteEvent<ClientPublishEndArgs>(
                    OnPublishEnd,
                    new ClientPublishEndArgs { MethodArgs = publishArgs },
                    "OnPublishEnd",
                    responseArgs
                );

                // A retry re-enters Publish, so validation runs again.
                if (retry)
                {
                    publishArgs.IsRetry = true;
                    this.Publish(publishArgs);
                }
            }
            else
            {
                this.RaisePublishSuccess(publishArgs, responseArgs);
                this.RaisePublishComplete(publishArgs, responseArgs);

                this.RaiseCompleteEvent<ClientPublishEndArgs>(
                    OnPublishEnd,
                    new ClientPublishEndArgs { MethodArgs = publishArgs },
                    "OnPublishEnd",
                    responseArgs
                );
            }
        }

        #endregion

        #region Notify Methods

        /// <summary>
        /// Sends a notify to a client with a specified tag. This may only be called when the client is connected.
        /// </summary>
        public Client Notify(NotifyArgs notifyArgs)
        {
            // Only data is required; the notify message is always sent to /meta/notify.
            if (string.IsNullOrEmpty(notifyArgs.DataJson))
            {
                throw new Exception("dataJson cannot be null.");
            }
            this.PerformNotify(notifyArgs);
            return this;
        }

        private void PerformNotify(NotifyArgs notifyArgs)
        {
            // A static OnNotifyRequest handler can cancel the notify before it is queued.
            if (this.RaiseRequestEvent<ClientNotifyRequestArgs>(
                OnNotifyRequest,
                new ClientNotifyRequestArgs { MethodArgs = notifyArgs },
                "OnNotifyRequest"
            ))
            {
                bool synchronous = this.CheckSynchronous(notifyArgs.Synchronous);

                ClientRequest cr = new ClientRequest
                {
                    Message = new Message("/meta/notify")
                              {
                                  Validate = false,
                                  DataJson = notifyArgs.DataJson,
                                  Extensions = notifyArgs.Extensions
                              },
                    Callback = this.PerformNotifyCallback
                };
                cr.SetDynamicValue(ArgsKey, notifyArgs);

                this.AddToQueue(cr, notifyArgs.RequestUrl, synchronous, (notifyArgs.RequestTimeout != null ? notifyArgs.RequestTimeout.Value : 0));

                this.ProcessQueue(false);
            }
        }

        private void PerformNotifyCallback(ClientResponseArgs responseArgs)
        {
            NotifyArgs notifyArgs = (NotifyArgs)responseArgs.GetDynamicValue(ArgsKey);
            this.RaiseResponseEvent<ClientNotifyResponseArgs>(
                OnNotifyResponse,
                new ClientNotifyResponseArgs { MethodArgs = notifyArgs },
                "OnNotifyResponse",
                responseArgs
            );
            if (responseArgs.Exception != null)
            {
                bool retry = this.RaiseNotifyFailure(notifyArgs, responseArgs, false);

                this.RaiseNotifyComplete(notifyArgs, responseArgs);

                this.RaiseCompleteEvent<ClientNotifyEndArgs>(
                    OnNotifyEnd,
                    new ClientNotifyEndArgs { MethodArgs = notifyArgs },
                    "OnNotifyEnd",
                    responseArgs
                );

                if (retry)
                {
                    // A retry re-enters Notify with IsRetry set.
                    notifyArgs.IsRetry = true;
                    this.Notify(notifyArgs);
                }
            }
            else
            {
                this.RaiseNotifySuccess(notifyArgs, responseArgs);
                this.RaiseNotifyComplete(notifyArgs, responseArgs);

                this.RaiseCompleteEvent<ClientNotifyEndArgs>(
                    OnNotifyEnd,
                    new ClientNotifyEndArgs { MethodArgs = notifyArgs },
                    "OnNotifyEnd",
                    responseArgs
                );
            }
        }

        #endregion

        #region Service Methods

        /// <summary>
        /// Publish data to a service channel. This will be received by server-side code subscribed to the equivalent service channel. This may only be called when the client is connected.
        /// </summary>
        public Client Service(ServiceArgs serviceArgs)
        {
            // Only the channel is required; unlike Publish, empty data is allowed.
            if (string.IsNullOrEmpty(serviceArgs.Channel))
            {
                throw new Exception("channel cannot be null.");
            }
            this.PerformService(serviceArgs);
            return this;
        }

        private void PerformService(ServiceArgs serviceArgs)
        {
            // A static OnServiceRequest handler can cancel the request before it is queued.
            if (this.RaiseRequestEvent<ClientServiceRequestArgs>(
                OnServiceRequest,
                new ClientServiceRequestArgs { MethodArgs = serviceArgs },
                "OnServiceRequest"
            ))
            {
                bool synchronous = this.CheckSynchronous(serviceArgs.Synchronous);

                // ConvertChannelToServiced maps the channel to its serviced form before sending,
                // while the args keep the original channel.
                ClientRequest cr = new ClientRequest
                {
                    Message = new Message(MetaChannels.ConvertChannelToServiced(serviceArgs.Channel))
                              {
                                  Validate = false,
                                  DataJson = serviceArgs.DataJson,
                                  Extensions = serviceArgs.Extensions
                              },
                    Callback = this.PerformServiceCallback
                };
                cr.SetDynamicValue(ArgsKey, serviceArgs);

                this.AddToQueue(cr, serviceArgs.RequestUrl, synchronous, (serviceArgs.RequestTimeout != null ? serviceArgs.RequestTimeout.Value : 0));

                this.ProcessQueue(false);
            }
        }

        private void PerformServiceCallback(ClientResponseArgs responseArgs)
        {
            ServiceArgs serviceArgs = (ServiceArgs)responseArgs.GetDynamicValue(ArgsKey);
            this.RaiseResponseEvent<ClientServiceResponseArgs>(
                OnServiceResponse,
                new ClientServiceResponseArgs { MethodArgs = serviceArgs },
                "OnServiceResponse",
                responseArgs
            );
            if (responseArgs.Exception != null)
            {
                bool retry = this.RaiseServiceFailure(serviceArgs, responseArgs, false);

                this.RaiseServiceComplete(serviceArgs, responseArgs);

                this.RaiseCompleteEvent<ClientServiceEndArgs>(
                    OnServiceEnd,
                    new ClientServiceEndArgs { MethodArgs = serviceArgs },
                    "OnServiceEnd",
                    responseArgs
                );

                if (retry)
                {
                    // A retry re-enters Service with IsRetry set.
                    serviceArgs.IsRetry = true;
                    this.Service(serviceArgs);
                }
            }
            else
            {
                this.RaiseServiceSuccess(serviceArgs, responseArgs);
                this.RaiseServiceComplete(serviceArgs, responseArgs);

                this.RaiseCompleteEvent<ClientServiceEndArgs>(
                    OnServiceEnd,
                    new ClientServiceEndArgs { MethodArgs = serviceArgs },
                    "OnServiceEnd",
                    responseArgs
                );
            }
        }

        #endregion

        #region Internal Methods

        internal bool CheckSynchronous(bool? synchronous)
        {
            // Resolution order is the per-call value, then the client-wide Synchronous, then
            // false. E.g. per-call null with client true gives true, and per-call false with
            // client true gives false.
            if (synchronous != null)
            {
                return synchronous.Value;
            }
            else if (this.Synchronous != null)
            {
                return this.Synchronous.Value;
            }
            return false;
        }

        private void Send(ClientRequest request, string url, bool synchronous, int timeout)
        {
            // Sends a one-element group.
            this.SendMany(new ClientRequest[] { request }, url, synchronous, timeout);
        }

        private void SendMany(ClientRequest[] requests, string url, bool synchronous, int timeout)
        {
            // Only a group of exactly one /meta/connect counts as a stream. Any other group, even
            // one containing a connect, uses the ordinary transfer and timeout.
            bool isStream = false;
            if (requests.Length == 1)
            {
                isStream = requests[0].Message.BayeuxChannel == "/meta/connect";
            }

            Dictionary<string, ClientRequest> requestMapping = new Dictionary<string, ClientRequest>();
            List<Message> messages = new List<Message>();
            foreach (ClientRequest request in requests)
            {
                // Once a client Id has been assigned, every message for which IsConnect() is false
                // is stamped with the client and session Ids. Before the first handshake succeeds,
                // ClientId is Guid.Empty and nothing is stamped.
                if (this.ClientId != Guid.Empty && !request.Message.IsConnect())
                {
                    request.Message.ClientId = this.ClientId;
                    request.Message.SessionId = this.SessionId;
                }
                // DisableBinary is copied only when set; otherwise each message keeps its own
                // value.
                if (this.DisableBinary)
                {
                    request.Message.DisableBinary = this.DisableBinary;
                }

                // Ids come from one counter, so each reply in a group can be matched back through
                // requestMapping.
                lock (this.CounterLock)
                {
                    this.Counter++;
                    request.Message.Id = this.Counter.ToString();
                }

                messages.Add(request.Message);
                requestMapping[request.Message.Id] = request;
            }

            string frameUrl = this.ProcessRequestUrl(url);
            url = this.ProcessRequestUrl(url);

            // Stream polls always use StreamRequestTimeout. Other groups use their own timeout, or
            // RequestTimeout when it is 0.
            if (isStream)
            {
                timeout = this.StreamRequestTimeout;
            }
            else if (timeout == 0)
            {
                timeout = this.RequestTimeout;
            }

            // Stream polls use StreamRequestTransfer, which may be a WebSocket; everything else
            // uses RequestTransfer.
            MessageTransfer transport = isStream ? this.StreamRequestTransfer : this.RequestTransfer;

            MessageRequestArgs requestArgs = new MessageRequestArgs(this.CreateHeaders())
            {
                Messages = messages.ToArray(),
                OnRequestCreated = this.InternalOnRequestCreated,
                OnResponseReceived = this.InternalOnResponseReceived,
                OnHttpRequestCreated = this.InternalOnHttpRequestCreated,
                OnHttpResponseReceived = this.InternalOnHttpResponseReceived,
                Sender = this,
                Timeout = timeout,
                Url = url
            };
            // The processed URL is also stored on the request args as frameUrl.
            requestArgs.SetDynamicValue("frameUrl", frameUrl);
            // The send state travels on the request args because SendCallback receives only the
            // response args; SendCallback removes it again.
            requestArgs.SetDynamicValue(Client.StateKey, new ClientSendState { Requests = requests, RequestMapping = requestMapping, IsStream = isStream });
            // Synchronous sends run SendCallback, and with it every user callback, on this thread
            // before returning.
            if (synchronous)
            {
                MessageResponseArgs responseArgs = transport.Send(requestArgs);
                this.SendCallback(responseArgs);
            }
            else
            {
                transport.SendAsync(requestArgs, this.SendCallback);
            }
        }

        private void RaiseSendException(ClientSendState state, Exception exception)
        {
            // Fails every request in the group with the same exception. Each gets its own dynamic
            // properties so its callback can find its method args.
            foreach (ClientRequest request in state.Requests)
            {
                request.Callback.Invoke(
                    new ClientResponseArgs
                    {
                        DynamicProperties = request.DynamicProperties,
                        Exception = exception
                    }
                );
            }
        }

        private void SendCallback(MessageResponseArgs responseArgs)
        {
            // The state is read and removed before processing.
            ClientSendState state = (ClientSendState)responseArgs.RequestArgs.GetDynamicValue(Client.StateKey);
            responseArgs.RequestArgs.UnsetDynamicValue(StateKey);

            // A transport error, an unparseable reply (null Messages) or an empty message list
            // fails every request in the group.
            if (responseArgs.Exception != null)
            {
                this.RaiseSendException(state, responseArgs.Exception);
            }
            else if (responseArgs.Messages == null)
            {
                this.RaiseSendException(state, new Exception(this.GetInvalidResponseMessage(responseArgs)));
            }
            else if (responseArgs.Messages.Length == 0)
            {
                this.RaiseSendException(state, new Exception(this.GetEmptyResponseMessage(responseArgs)));
            }
            else
            {
                List<Message> streamMessages = new List<Message>();
                foreach (Message response in responseArgs.Messages)
                {
                    // Advice on any message updates LastInterval and LastReconnect. General advice
                    // applies first, then the part for the current connection type, which
                    // overrides it where it sets a value.
                    Advice advice = response.Advice;
                    if (advice != null)
                    {
                        this.ProcessAdvice(advice);
                        switch (this.ConnectionType)
                        {
                            case ConnectionType.WebSocket:
                                if (advice.WebSocket != null)
                                {
                                    this.ProcessAdvice(advice.WebSocket);
                                }
                                break;
                            case ConnectionType.LongPolling:
                                if (advice.LongPolling != null)
                                {
                                    this.ProcessAdvice(advice.LongPolling);
                                }
                                break;
                            case ConnectionType.CallbackPolling:
                                if (advice.CallbackPolling != null)
                                {
                                    this.ProcessAdvice(advice.CallbackPolling);
                                }
                                break;
                        }
                    }
                    // In a non-stream send every message is a reply. In a stream send only the
                    // /meta/connect reply is, and the rest are channel data.
                    if (!state.IsStream || response.BayeuxChannel == "/meta/connect")
                    {
                        // A reply with no Id, or with an Id not in this group, fails the whole
                        // group and stops here. Later replies in the same response are then not
                        // delivered, and its server actions are not applied.
                        if (string.IsNullOrEmpty(response.Id))
                        {
                            this.RaiseSendException(state, new Exception(response.Error));
                            return;
                        }
                        ClientRequest request = null;
                        if (!state.RequestMapping.TryGetValue(response.Id, out request))
                        {
                            this.RaiseSendException(state, new Exception(response.Error));
                            return;
                        }
                        // An unsuccessful reply becomes an exception carrying the server's error
                        // text.
                        request.Callback.Invoke(
                            new ClientResponseArgs
                            {
                                DynamicProperties = request.DynamicProperties,
                                Response = response,
                                Exception = (response.Successful ? null : new Exception(response.Error))
                            }
                        );

                    }
                    else
                    {
                        // Data from a stream reply is collected so it can be delivered in one
                        // call.
                        streamMessages.Add(response);
                    }
                }
                // Stream data goes to the poll's callback, StreamCallback, as one batch in
                // Responses. StreamCallback may therefore be called twice for one poll, once for
                // the connect reply and once for the data.
                if (streamMessages.Count > 0)
                {
                    state.Requests[0].Callback.Invoke(
                        new ClientResponseArgs
                        {
                            DynamicProperties = state.Requests[0].DynamicProperties,
                            Responses = streamMessages.ToArray()
                        }
                    );
                }

                // Server actions attached to any message are applied after all replies and data;
                // the delays they return are ignored here.
                foreach (Message response in responseArgs.Messages)
                {
                    Message[] serverActions = response.ServerActions;
                    if (serverActions != null)
                    {
                        foreach (Message serverMessage in serverActions)
                        {
                            this.ProcessServerAction(serverMessage, this.LastInterval);
                        }
                    }
                }
            }
        }

        private int ProcessServerAction(Message serverAction, int reconnectAfter)
        {
            // Applies a server-initiated change to local state and raises the matching server
            // event. It returns the reconnect delay, which changes only when a subscribe's
            // registration replays parked messages.
            if (serverAction.BayeuxChannel == "/meta/bind")
            {
                // Records are stored before the event, so handlers see them.
                this.AddBoundRecords(serverAction.Records);
                this.RaiseServerBind(serverAction);
            }
            else if (serverAction.BayeuxChannel == "/meta/unbind")
            {
                this.RemoveBoundRecords(serverAction.Records);
                this.RaiseServerUnbind(serverAction);
            }
            else if (serverAction.BayeuxChannel == "/meta/subscribe")
            {
                this.AddSubscribedChannels(serverAction.Tag, serverAction.Channels);
                // A server subscribe needs a handler from OnServerSubscribe. With none attached,
                // or when that handler throws and null comes back, this throws an exception naming
                // the channels.
                SingleAction<SubscribeReceiveArgs> onReceive = this.RaiseServerSubscribe(serverAction);
                if (onReceive == null)
                {
                    throw new Exception(string.Format("The server subscribed the client to [{0}], but the client did not supply a callback to handle received messages. A callback must be specified in the client's OnServerSubscribe event.", string.Join(", ", serverAction.Channels)));
                }
                // Registered like a client subscribe, which replays parked messages for these
                // channels.
                reconnectAfter = this.AddSubscribedOnReceive(serverAction.Tag, serverAction.Channels, onReceive, serverAction.DynamicProperties, reconnectAfter);
            }
            else if (serverAction.BayeuxChannel == "/meta/unsubscribe")
            {
                // Channels are removed before the event and their handlers after it.
                this.RemoveSubscribedChannels(serverAction.Tag, serverAction.Channels);
                this.RaiseServerUnsubscribe(serverAction);
                this.RemoveSubscribedOnReceive(serverAction.Tag, serverAction.Channels);
            }
            return reconnectAfter;
        }

        private string ProcessRequestUrl(string requestUrl)
        {
            // An empty URL falls back to RequestUrl.
            if (string.IsNullOrEmpty(requestUrl))
            {
                requestUrl = this.RequestUrl;
            }
            bool foundUrl = false;
            string processedUrl = null;
            // The cache is consulted only in High concurrency mode; in other modes the query is
            // rebuilt on every call.
            if (this.ConcurrencyMode == ConcurrencyMode.High)
            {
                lock (RequestUrlCacheLock)
                {
                    foundUrl = RequestUrlCache.TryGetValue(requestUrl, out processedUrl);
                }
            }
            if (!foundUrl)
            {
                processedUrl = requestUrl;
                // Appends the token, the platform code and AspxAutoDetectCookieSupport=1 as query
                // parameters, in that order.
                processedUrl = HttpTransfer.AddQueryToUrl(processedUrl, "token", this.Token);
                processedUrl = HttpTransfer.AddQueryToUrl(processedUrl, "src", HttpWebRequestTransfer.GetPlatformCode());
                processedUrl = HttpTransfer.AddQueryToUrl(processedUrl, "AspxAutoDetectCookieSupport", "1");
                // Stored under the raw URL, so the next lookup skips the rebuild.
                if (this.ConcurrencyMode == ConcurrencyMode.High)
                {
                    lock (RequestUrlCacheLock)
                    {
                        RequestUrlCache[requestUrl] = processedUrl;
                    }
                }
            }
            return processedUrl;
        }

        private void ProcessAdvice(BaseAdvice advice)
        {
            // Only fields the advice sets overwrite the last values; absent ones keep the earlier
            // advice.
            if (advice.Interval != null)
            {
                this.LastInterval = advice.Interval.Value;
            }
            if (advice.Reconnect != null)
            {
                this.LastReconnect = advice.Reconnect;
            }
        }

        #endregion

        #region Batch Methods

        /// <summary>
        /// Queues up messages until EndBatch() is called.
        /// </summary>
        public Client StartBatch()
        {
            // Batches nest: queued requests are held until every StartBatch has a matching
            // EndBatch.
            lock (this.BatchCounterLock)
            {
                this.BatchCounter++;
            }
            return this;
        }

        /// <summary>
        /// Indicates whether a batch is currently in progress.
        /// </summary>
        public bool InBatch()
        {
            lock (this.BatchCounterLock)
            {
                return (this.BatchCounter > 0);
            }
        }

        /// <summary>
        /// Releases all queued messages.
        /// </summary>
        public Client EndBatch()
        {
            bool release = false;
            lock (this.BatchCounterLock)
            {
                this.BatchCounter--;
                // The counter is clamped at 0, so extra EndBatch calls cannot push it negative.
                // E.g. Start, Start, End, End releases on the second End, and a third End also
                // releases and flushes whatever is queued.
                if (this.BatchCounter <= 0)
                {
                    this.BatchCounter = 0;
                    release = true;
                }
            }
            if (release)
            {
                // The flush is still subject to QueueActivated, so before the handshake it sends
                // nothing.
                this.ProcessQueue(false);
            }
            return this;
        }

        #endregion

        #region Request Queueing

        private void AddToQueue(ClientRequest request, string url, bool synchronous, int timeout)
        {
            // A null URL becomes RequestUrl; an empty one stays empty until ProcessRequestUrl
            // falls back.
            url = url ?? this.RequestUrl;
            // The key is the timeout, a bar, "1" or "0" for synchronous, then the URL; e.g.
            // timeout 0, asynchronous, URL u gives "0|0u". Requests sharing all three go out
            // together.
            string key = string.Format("{0}|{1}{2}", timeout.ToString(), (synchronous ? "1" : "0"), url);
            lock (this.QueueLock)
            {
                if (!this.RequestQueue.ContainsKey(key))
                {
                    this.RequestQueue[key] = new List<ClientRequest>();
                }
                this.RequestQueue[key].Add(request);
            }
        }

        private void ProcessQueue(bool activate)
        {
            lock (this.QueueLock)
            {
                // Only ActivateStream passes true, which opens the queue.
                if (activate)
                {
                    this.QueueActivated = true;
                }
                // While the queue is closed or a batch is open, requests stay queued.
                if (!this.QueueActivated || this.InBatch())
                {
                    return;
                }
                // The queue is swapped for a new one before sending, so requests added during a
                // synchronous send land in the new queue. Sends happen while QueueLock is held.
                Dictionary<string, List<ClientRequest>> queueCopy = this.RequestQueue;
                this.RequestQueue = new Dictionary<string, List<ClientRequest>>();
                foreach (string key in queueCopy.Keys)
                {
                    // Parses the key back. Text before the first bar is the timeout, the next
                    // character the sync flag, and the rest the URL; e.g. "0|0u" gives timeout 0,
                    // asynchronous, URL u. Only the first bar splits, so URLs may contain bars.
                    int index = key.IndexOf("|");
                    string timeoutString = key.Substring(0, index);
                    string synchronousAndUrl = key.Substring(index + 1);
                    int timeout = ParseAssistant.ParseIntegerValue(timeoutString);
                    bool synchronous = (synchronousAndUrl.Substring(0, 1) == "1" ? true : false);
                    string url = synchronousAndUrl.Substring(1);
                    ClientRequest[] requests = queueCopy[key].ToArray();
                    // Each group becomes one SendMany call; the order between groups follows
                    // dictionary enumeration.
                    this.SendMany(requests, url, synchronous, timeout);
                }
            }
        }

        #endregion

        #region Raises

        /// <summary>
        /// Returns the current managed thread ID.
        /// </summary>
        private string GetThreadId()
        {
            return ManagedThread.CurrentThreadId();
        }

        /// <summary>
        /// Returns whether the current managed thread is executing a user callback.
        /// </summary>
        private bool InCallback()
        {
            // True only while the current thread is inside a callback wrapped by PreRaise, at any
            // nesting depth.
            string threadId = this.GetThreadId();
            lock (this.ThreadCountersLock)
            {
                if (this.ThreadCounters.ContainsKey(threadId))
                {
                    return this.ThreadCounters[threadId] > 0;
                }
                return false;
            }
        }

        /// <summary>
        /// Occurs before a raise.
        /// </summary>
        private void PreRaise(string threadId)
        {
            // Adds one level of nesting for the thread, starting from 0 when it has no entry.
            lock (this.ThreadCountersLock)
            {
                int count = 0;
                if (this.ThreadCounters.ContainsKey(threadId))
                {
                    count = this.ThreadCounters[threadId];
                }
                this.ThreadCounters[threadId] = count + 1;
            }
        }

        /// <summary>
        /// Occurs after a raise.
        /// </summary>
        private void PostRaise(string threadId)
        {
            // Must follow a PreRaise for the same thread Id. In Low concurrency mode the entry is
            // removed when its count would return to 0; in other modes it is decremented and kept
            // at 0. Either way InCallback then reports false for that thread.
            if (this.ConcurrencyMode == ConcurrencyMode.Low)
            {
                lock (this.ThreadCountersLock)
                {
                    int count = this.ThreadCounters[threadId];
                    if (count == 1)
                    {
                        this.ThreadCounters.Remove(threadId);
                    }
                    else
                    {
                        this.ThreadCounters[threadId] = count - 1;
                    }
                }
            }
            else
            {
                lock (this.ThreadCountersLock)
                {
                    int count = this.ThreadCounters[threadId];
                    this.ThreadCounters[threadId] = count - 1;
                }
            }
        }

        /// <summary>
        /// Raises an action while reporting exceptions.
        /// </summary>
        private void RaiseAction<T>(SingleAction<T> callback, T args, string source)
        {
            // Wraps the call in PreRaise/PostRaise.
            this.RaiseActionManual<T>(callback, args, source, false);
        }

        /// <summary>
        /// Raises an action while reporting exceptions.
        /// </summary>
        private void RaiseActionManual<T>(SingleAction<T> callback, T args, string source, bool manualThreadManagement)
        {
            // With manual management the caller handles PreRaise/PostRaise, as StreamCallback does
            // around receive deliveries. Handler exceptions go to RaiseUnhandledException and, if
            // it does not handle them, to AsyncException.AsyncThrow with the source label. A
            // failing handler therefore does not stop the calling code.
            if (manualThreadManagement)
            {
                try
                {
                    callback(args);
                }
                catch (Exception e)
                {
                    if (!this.RaiseUnhandledException(e))
                    {
                        AsyncException.AsyncThrow(e, source);
                    }
                }
            }
            else
            {
                // PostRaise runs in finally, so the nesting count is restored even if exception
                // reporting throws.
                string threadId = this.GetThreadId();
                this.PreRaise(threadId);
                try
                {
                    callback(args);
                }
                catch (Exception e)
                {
                    if (!this.RaiseUnhandledException(e))
                    {
                        AsyncException.AsyncThrow(e, source);
                    }
                }
                finally
                {
                    this.PostRaise(threadId);
                }
            }
        }

        /// <summary>
        /// Raises a function while reporting exceptions.
        /// </summary>
        private R RaiseFunction<T, R>(SingleFunction<T, R> callback, T args, string source)
        {
            return this.RaiseFunctionManual<T, R>(callback, args, source, false);
        }

        /// <summary>
        /// Raises a function while reporting exceptions.
        /// </summary>
        private R RaiseFunctionManual<T, R>(SingleFunction<T, R> callback, T args, string source, bool manualThreadManagement)
        {
            // Same exception handling as RaiseActionManual, but returns the handler's value, or
            // default(R) when the handler threw.
            if (manualThreadManagement)
            {
                try
                {
                    return callback(args);
                }
                catch (Exception e)
                {
                    if (!this.RaiseUnhandledException(e))
                    {
                        AsyncException.AsyncThrow(e, source);
                    }
                    return default(R);
                }
            }
            else
            {
                string threadId = this.GetThreadId();
                this.PreRaise(threadId);
                try
                {
                    return callback(args);
                }
                catch (Exception e)
                {
                    if (!this.RaiseUnhandledException(e))
                    {
                        AsyncException.AsyncThrow(e, source);
                    }
                    return default(R);
                }
                finally
                {
                    this.PostRaise(threadId);
                }
            }
        }

        /// <summary>
        /// Raises an action while reporting exceptions and managing retry state in event args.
        /// Returns true if a retry should occur based on the retry value of the passed in args.
        /// </summary>
        private bool RaiseRetriable<T>(SingleAction<T> callback, bool retry, T args, string source) where T : BaseFailureArgs
        {
            // The suggested retry is written into args before the handler runs and read back
            // afterwards, so the handler can flip it. E.g. retry false and a handler that sets
            // Retry to true makes this return true.
            args.Retry = retry;
            this.RaiseAction<T>(callback, args, source);
            return args.Retry;
        }

        /// <summary>
        /// Raises the OnServerBind event.
        /// </summary>
        private void RaiseServerBind(Message serverAction)
        {
            // Read once into a local, so a handler removed on another thread between the check and
            // the call cannot cause a null call. The other raise methods follow the same pattern.
            SingleAction<ServerBindArgs> onServerBind = this.OnServerBind;
            if (onServerBind != null)
            {
                this.RaiseAction<ServerBindArgs>(
                    onServerBind,
                    new ServerBindArgs {
                        _Records = serverAction.Records,
                        Extensions = serverAction.Extensions,
                        Timestamp = serverAction.Timestamp,
                        Client = this
                    },
                    "Client -> OnServerBind"
                );
            }
        }

        /// <summary>
        /// Raises the OnServerUnbind event.
        /// </summary>
        private void RaiseServerUnbind(Message serverAction)
        {
            SingleAction<ServerUnbindArgs> onServerUnbind = this.OnServerUnbind;
            if (onServerUnbind != null)
            {
                this.RaiseAction<ServerUnbindArgs>(
                    onServerUnbind,
                    new ServerUnbindArgs {
                        _Records = serverAction.Records,
                        Extensions = serverAction.Extensions,
                        Timestamp = serverAction.Timestamp,
                        Client = this
                    },
                    "Client -> OnServerUnbind"
                );
            }
        }

        /// <summary>
        /// Raises the OnServerSubscribe event.
        /// </summary>
        private SingleAction<SubscribeReceiveArgs> RaiseServerSubscribe(Message serverAction)
        {
            // Returns the handler that OnServerSubscribe supplies, or null when none is attached
            // or it throws.
            SingleFunction<ServerSubscribeArgs, SingleAction<SubscribeReceiveArgs>> onServerSubscribe = this.OnServerSubscribe;
            if (onServerSubscribe != null)
            {
                return this.RaiseFunction<ServerSubscribeArgs, SingleAction<SubscribeReceiveArgs>>(
                    onServerSubscribe,
                    new ServerSubscribeArgs {
                        _Channels = serverAction.Channels,
                        Extensions = serverAction.Extensions,
                        Timestamp = serverAction.Timestamp,
                        Client = this
                    },
                    "Client -> OnServerSubscribe"
                );
            }
            return null;
        }

        /// <summary>
        /// Raises the OnServerUnsubscribe event.
        /// </summary>
        private void RaiseServerUnsubscribe(Message serverAction)
        {
            SingleAction<ServerUnsubscribeArgs> onServerUnsubscribe = this.OnServerUnsubscribe;
            if (onServerUnsubscribe != null)
            {
                this.RaiseAction<ServerUnsubscribeArgs>(
                    onServerUnsubscribe,
                    new ServerUnsubscribeArgs {
                        _Channels = serverAction.Channels,
                        Extensions = serverAction.Extensions,
                        Timestamp = serverAction.Timestamp,
                        Client = this
                    },
                    "Client -> OnServerUnsubscribe"
                );
            }
        }

        /// <summary>
        /// Raises the OnReceive event.
        /// </summary>
        private int RaiseSubscribeDelivery(SingleAction<SubscribeReceiveArgs> onReceive, Dictionary<string, object> dynamicProperties, Message response, int reconnectAfter)
        {
            // The current delay travels in the args and is read back, so a receive handler can
            // change how long the client waits before the next poll.
            SubscribeReceiveArgs args = new SubscribeReceiveArgs(response.BayeuxChannel, response._DataJson, response._DataBytes, this.ConnectionType, reconnectAfter) {
                Extensions = response.Extensions,
                Timestamp = Client.GetTimestamp(response),
                Client = this,
                DynamicProperties = dynamicProperties
            };
            // Invoked with manual thread management, which leaves PreRaise/PostRaise to the
            // caller.
            if (onReceive != null)
            {
                this.RaiseActionManual<SubscribeReceiveArgs>(
                    onReceive,
                    args,
                    "Client -> Subscribe -> OnReceive",
                    true
                );
            }
            return args.ReconnectAfter;
        }

        /// <summary>
        /// Raises the OnReceive event.
        /// </summary>
        private int RaiseNotifyDelivery(SingleAction<NotifyReceiveArgs> onReceive, Message response, int reconnectAfter)
        {
            // Same as subscribe delivery: the notify handler can change the reconnect delay
            // through args.ReconnectAfter.
            NotifyReceiveArgs args = new NotifyReceiveArgs(response._DataJson, response._DataBytes, this.ConnectionType, reconnectAfter) {
                Extensions = response.Extensions,
                Timestamp = Client.GetTimestamp(response),
                Client = this
            };
            if (onReceive != null)
            {
                this.RaiseActionManual<NotifyReceiveArgs>(
                    onReceive,
                    args,
                    "Client -> OnNotify",
                    true
                );
            }
            return args.ReconnectAfter;
        }

        /// <summary>
        /// Raises the OnStreamFailure event.
        /// </summary>
        private bool RaiseStreamFailure(ConnectArgs connectArgs, ClientResponseArgs responseArgs, bool retry, out ConnectArgs connectArgsOut)
        {
            // The instance handler and the per-connect handler share one args object, so either
            // can replace ConnectArgs for the reconnect. Only the per-connect handler's Retry is
            // read back.
            StreamFailureArgs args = new StreamFailureArgs {
                Exception = responseArgs.Exception,
                Extensions = Client.GetExtensions(responseArgs.Response, connectArgs),
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this,
                ConnectArgs = connectArgs,
                DynamicProperties = connectArgs.DynamicProperties
            };

            SingleAction<StreamFailureArgs> onStreamFailure = this.OnStreamFailure;
            if (onStreamFailure != null)
            {
                this.RaiseAction<StreamFailureArgs>(onStreamFailure, args, "Client -> OnStreamFailure");
            }

            if (connectArgs.OnStreamFailure != null)
            {
                retry = this.RaiseRetriable<StreamFailureArgs>(connectArgs.OnStreamFailure, retry, args, "Client -> Connect -> OnStreamFailure");
            }

            connectArgsOut = args.ConnectArgs;
            return retry;
        }

        /// <summary>
        /// Raises the OnStateRestored event.
        /// </summary>
        private void RaiseStateRestored(ConnectArgs connectArgs)
        {
            StateRestoredArgs args = new StateRestoredArgs {
                Extensions = connectArgs.Extensions,
                Client = this,
                DynamicProperties = connectArgs.DynamicProperties
            };

            SingleAction<StateRestoredArgs> onStateRestored = this.OnStateRestored;
            if (onStateRestored != null)
            {
                this.RaiseAction<StateRestoredArgs>(onStateRestored, args, "Client -> OnStateRestored");
            }

            // The instance event fires before the per-connect callback, and both receive the same
            // args.
            if (connectArgs.OnStateRestored != null)
            {
                this.RaiseAction<StateRestoredArgs>(connectArgs.OnStateRestored, args, "Client -> Connect -> OnStateRestored");
            }
        }

        /// <summary>
        /// Raises the OnConnectFailure event.
        /// </summary>
        private bool RaiseConnectFailure(ConnectArgs connectArgs, ClientResponseArgs responseArgs, bool retry)
        {
            // The instance OnConnectFailure fires first and cannot affect the retry; the per-call
            // OnFailure can.
            ConnectFailureArgs args = new ConnectFailureArgs {
                Exception = responseArgs.Exception,
                Extensions = Client.GetExtensions(responseArgs.Response, connectArgs), 
                IsReconnect = connectArgs.IsReconnect,
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this, 
                DynamicProperties = connectArgs.DynamicProperties
            };

            SingleAction<ConnectFailureArgs> onConnectFailure = this.OnConnectFailure;
            if (onConnectFailure != null)
            {
                this.RaiseAction<ConnectFailureArgs>(onConnectFailure, args, "Client -> OnConnectFailure");
            }

            if (connectArgs.OnFailure != null)
            {
                retry = this.RaiseRetriable<ConnectFailureArgs>(connectArgs.OnFailure, retry, args, "Client -> Connect -> OnFailure");
            }

            return retry;
        }

        /// <summary>
        /// Raises the OnConnectSuccess event.
        /// </summary>
        private void RaiseConnectSuccess(ConnectArgs connectArgs, ClientResponseArgs responseArgs)
        {
            // The reported ConnectionType is the transport that was active when the stream
            // activated.
            ConnectSuccessArgs args = new ConnectSuccessArgs {
                Extensions = Client.GetExtensions(responseArgs.Response, connectArgs), 
                ConnectionType = this.ConnectionType, 
                IsReconnect = connectArgs.IsReconnect,
                Timestamp = Client.GetTimestamp(responseArgs.Response), 
                Client = this, 
                DynamicProperties = connectArgs.DynamicProperties
            };

            SingleAction<ConnectSuccessArgs> onConnectSuccess = this.OnConnectSuccess;
            if (onConnectSuccess != null)
            {
                this.RaiseAction<ConnectSuccessArgs>(onConnectSuccess, args, "Client -> OnConnectSuccess");
            }

            if (connectArgs.OnSuccess != null)
            {
                this.RaiseAction<ConnectSuccessArgs>(connectArgs.OnSuccess, args, "Client -> Connect -> OnSuccess");
            }
        }

        /// <summary>
        /// Raises the OnConnectComplete event.
        /// </summary>
        private void RaiseConnectComplete(ConnectArgs connectArgs, ClientResponseArgs responseArgs)
        {
            // Complete fires after both success and failure, with the same rules for resolving
            // extensions and timestamp.
            ConnectCompleteArgs args = new ConnectCompleteArgs {
                Extensions = Client.GetExtensions(responseArgs.Response, connectArgs),
                IsReconnect = connectArgs.IsReconnect,
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this,
                DynamicProperties = connectArgs.DynamicProperties
            };

            SingleAction<ConnectCompleteArgs> onConnectComplete = this.OnConnectComplete;
            if (onConnectComplete != null)
            {
                this.RaiseAction<ConnectCompleteArgs>(onConnectComplete, args, "Client -> OnConnectComplete");
            }

            if (connectArgs.OnComplete != null)
            {
                this.RaiseAction<ConnectCompleteArgs>(connectArgs.OnComplete, args, "Client -> Connect -> OnComplete");
            }
        }

        /// <summary>
        /// Raises the OnDisconnectComplete event.
        /// </summary>
        private void RaiseDisconnectComplete(DisconnectArgs disconnectArgs, ClientResponseArgs responseArgs)
        {
            // Disconnect complete carries the exception, so DisconnectAsync can fault on it.
            DisconnectCompleteArgs args = new DisconnectCompleteArgs {
                Exception = responseArgs.Exception,
                Extensions = Client.GetExtensions(responseArgs.Response, disconnectArgs),
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this,
                DynamicProperties = disconnectArgs.DynamicProperties
            };

            SingleAction<DisconnectCompleteArgs> onDisconnectComplete = this.OnDisconnectComplete;
            if (onDisconnectComplete != null)
            {
                this.RaiseAction<DisconnectCompleteArgs>(onDisconnectComplete, args, "Client -> OnDisconnectComplete");
            }

            if (disconnectArgs.OnComplete != null)
            {
                this.RaiseAction<DisconnectCompleteArgs>(disconnectArgs.OnComplete, args, "Client -> Disconnect -> OnComplete");
            }
        }

        /// <summary>
        /// Raises the OnBindFailure event.
        /// </summary>
        private bool RaiseBindFailure(BindArgs bindArgs, ClientResponseArgs responseArgs, bool retry)
        {
            // Records come from the reply when present, otherwise from the args.
            BindFailureArgs args = new BindFailureArgs {
                _Records = Client.GetRecordsForBind(responseArgs.Response, bindArgs),
                Exception = responseArgs.Exception,
                Extensions = Client.GetExtensions(responseArgs.Response, bindArgs),
                IsRebind = bindArgs.IsRebind,
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this,
                DynamicProperties = bindArgs.DynamicProperties
            };

            SingleAction<BindFailureArgs> onBindFailure = this.OnBindFailure;
            if (onBindFailure != null)
            {
                this.RaiseAction<BindFailureArgs>(onBindFailure, args, "Client -> OnBindFailure");
            }

            if (bindArgs.OnFailure != null)
            {
                retry = this.RaiseRetriable<BindFailureArgs>(bindArgs.OnFailure, retry, args, "Client -> Bind -> OnFailure");
            }

            return retry;
        }

        /// <summary>
        /// Raises the OnBindSuccess event.
        /// </summary>
        private void RaiseBindSuccess(BindArgs bindArgs, ClientResponseArgs responseArgs)
        {
            BindSuccessArgs args = new BindSuccessArgs {
                _Records = Client.GetRecordsForBind(responseArgs.Response, bindArgs),
                Extensions = Client.GetExtensions(responseArgs.Response, bindArgs),
                IsRebind = bindArgs.IsRebind,
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this, 
                DynamicProperties = bindArgs.DynamicProperties  
            };

            SingleAction<BindSuccessArgs> onBindSuccess = this.OnBindSuccess;
            if (onBindSuccess != null)
            {
                this.RaiseAction<BindSuccessArgs>(onBindSuccess, args, "Client -> OnBindSuccess");
            }

            if (bindArgs.OnSuccess != null)
            {
                this.RaiseAction<BindSuccessArgs>(bindArgs.OnSuccess, args, "Client -> Bind -> OnSuccess");
            }
        }

        /// <summary>
        /// Raises the OnBindComplete event.
        /// </summary>
        private void RaiseBindComplete(BindArgs bindArgs, ClientResponseArgs responseArgs)
        {
            BindCompleteArgs args = new BindCompleteArgs {
                Extensions = Client.GetExtensions(responseArgs.Response, bindArgs),
                IsRebind = bindArgs.IsRebind,
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this,
                DynamicProperties = bindArgs.DynamicProperties
            };

            SingleAction<BindCompleteArgs> onBindComplete = this.OnBindComplete;
            if (onBindComplete != null)
            {
                this.RaiseAction<BindCompleteArgs>(onBindComplete, args, "Client -> OnBindComplete");
            }

            if (bindArgs.OnComplete != null)
            {
                this.RaiseAction<BindCompleteArgs>(bindArgs.OnComplete, args, "Client -> Bind -> OnComplete");
            }
        }

        /// <summary>
        /// Raises the OnUnbindFailure event.
        /// </summary>
        private bool RaiseUnbindFailure(UnbindArgs unbindArgs, ClientResponseArgs responseArgs, bool retry)
        {
            // Unbind failures report the records from the reply when present, otherwise those
            // requested.
            UnbindFailureArgs args = new UnbindFailureArgs {
                _Records = Client.GetRecordsForUnbind(responseArgs.Response, unbindArgs),
                Exception = responseArgs.Exception,
                Extensions = Client.GetExtensions(responseArgs.Response, unbindArgs),
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this,
                DynamicProperties = unbindArgs.DynamicProperties
            };

            SingleAction<UnbindFailureArgs> onUnbindFailure = this.OnUnbindFailure;
            if (onUnbindFailure != null)
            {
                this.RaiseAction<UnbindFailureArgs>(onUnbindFailure, args, "Client -> OnUnbindFailure");
            }

            if (unbindArgs.OnFailure != null)
            {
                retry = this.RaiseRetriable<UnbindFailureArgs>(unbindArgs.OnFailure, retry, args, "Client -> Unbind -> OnFailure");
            }

            return retry;
        }

        /// <summary>
        /// Raises the OnUnbindSuccess event.
        /// </summary>
        private void RaiseUnbindSuccess(UnbindArgs unbindArgs, ClientResponseArgs responseArgs, bool forced)
        {
            // forced is true only for the local unbinds that RaiseForcedUnbinds reports on
            // disconnect and reconnect.
            UnbindSuccessArgs args = new UnbindSuccessArgs {
                _Records = Client.GetRecordsForUnbind(responseArgs.Response, unbindArgs),
                Extensions = Client.GetExtensions(responseArgs.Response, unbindArgs),
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this,
                DynamicProperties = unbindArgs.DynamicProperties,
                _Forced = forced
            };

            SingleAction<UnbindSuccessArgs> onUnbindSuccess = this.OnUnbindSuccess;
            if (onUnbindSuccess != null)
            {
                this.RaiseAction<UnbindSuccessArgs>(onUnbindSuccess, args, "Client -> OnUnbindSuccess");
            }

            if (unbindArgs.OnSuccess != null)
            {
                this.RaiseAction<UnbindSuccessArgs>(unbindArgs.OnSuccess, args, "Client -> Unbind -> OnSuccess");
            }
        }

        /// <summary>
        /// Raises the OnUnbindComplete event.
        /// </summary>
        private void RaiseUnbindComplete(UnbindArgs unbindArgs, ClientResponseArgs responseArgs, bool forced)
        {
            UnbindCompleteArgs args = new UnbindCompleteArgs {
                Extensions = Client.GetExtensions(responseArgs.Response, unbindArgs),
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this,
                DynamicProperties = unbindArgs.DynamicProperties,
                _Forced = forced
            };

            SingleAction<UnbindCompleteArgs> onUnbindComplete = this.OnUnbindComplete;
            if (onUnbindComplete != null)
            {
                this.RaiseAction<UnbindCompleteArgs>(onUnbindComplete, args, "Client -> OnUnbindComplete");
            }

            if (unbindArgs.OnComplete != null)
            {
                this.RaiseAction<UnbindCompleteArgs>(unbindArgs.OnComplete, args, "Client -> Unbind -> OnComplete");
            }
        }

        /// <summary>
        /// Raises the OnSubscribeFailure event.
        /// </summary>
        private bool RaiseSubscribeFailure(SubscribeArgs subscribeArgs, ClientResponseArgs responseArgs, bool retry)
        {
            // Channels come from the reply when present, otherwise from the args.
            SubscribeFailureArgs args = new SubscribeFailureArgs {
                _Channels = Client.GetChannelsForSubscribe(responseArgs.Response, subscribeArgs),
                Exception = responseArgs.Exception,
                Extensions = Client.GetExtensions(responseArgs.Response, subscribeArgs),
                IsResubscribe = subscribeArgs.IsResubscribe,
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this,
                DynamicProperties = subscribeArgs.DynamicProperties
            };

            SingleAction<SubscribeFailureArgs> onSubscribeFailure = this.OnSubscribeFailure;
            if (onSubscribeFailure != null)
            {
                this.RaiseAction<SubscribeFailureArgs>(onSubscribeFailure, args, "Client -> OnSubscribeFailure");
            }

            if (subscribeArgs.OnFailure != null)
            {
                retry = this.RaiseRetriable<SubscribeFailureArgs>(subscribeArgs.OnFailure, retry, args, "Client -> Subscribe -> OnFailure");
            }

            return retry;
        }

        /// <summary>
        /// Raises the OnSubscribeSuccess event.
        /// </summary>
        private void RaiseSubscribeSuccess(SubscribeArgs subscribeArgs, ClientResponseArgs responseArgs)
        {
            SubscribeSuccessArgs args = new SubscribeSuccessArgs {
                _Channels = Client.GetChannelsForSubscribe(responseArgs.Response, subscribeArgs),
                Extensions = Client.GetExtensions(responseArgs.Response, subscribeArgs),
                IsResubscribe = subscribeArgs.IsResubscribe,
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this, 
                DynamicProperties = subscribeArgs.DynamicProperties  
            };

            SingleAction<SubscribeSuccessArgs> onSubscribeSuccess = this.OnSubscribeSuccess;
            if (onSubscribeSuccess != null)
            {
                this.RaiseAction<SubscribeSuccessArgs>(onSubscribeSuccess, args, "Client -> OnSubscribeSuccess");
            }

            if (subscribeArgs.OnSuccess != null)
            {
                this.RaiseAction<SubscribeSuccessArgs>(subscribeArgs.OnSuccess, args, "Client -> Subscribe -> OnSuccess");
            }
        }

        /// <summary>
        /// Raises the OnSubscribeComplete event.
        /// </summary>
        private void RaiseSubscribeComplete(SubscribeArgs subscribeArgs, ClientResponseArgs responseArgs)
        {
            SubscribeCompleteArgs args = new SubscribeCompleteArgs {
                Extensions = Client.GetExtensions(responseArgs.Response, subscribeArgs),
                IsResubscribe = subscribeArgs.IsResubscribe,
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this, 
                DynamicProperties = subscribeArgs.DynamicProperties  
            };

            SingleAction<SubscribeCompleteArgs> onSubscribeComplete = this.OnSubscribeComplete;
            if (onSubscribeComplete != null)
            {
                this.RaiseAction<SubscribeCompleteArgs>(onSubscribeComplete, args, "Client -> OnSubscribeComplete");
            }

            if (subscribeArgs.OnComplete != null)
            {
                this.RaiseAction<SubscribeCompleteArgs>(subscribeArgs.OnComplete, args, "Client -> Subscribe -> OnComplete");
            }
        }

        /// <summary>
        /// Raises the OnUnsubscribeFailure event.
        /// </summary>
        private bool RaiseUnsubscribeFailure(UnsubscribeArgs unsubscribeArgs, ClientResponseArgs responseArgs, bool retry)
        {
            UnsubscribeFailureArgs args = new UnsubscribeFailureArgs {
                _Channels = Client.GetChannelsForUnsubscribe(responseArgs.Response, unsubscribeArgs),
                Exception = responseArgs.Exception,
                Extensions = Client.GetExtensions(responseArgs.Response, unsubscribeArgs),
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this,
                DynamicProperties = unsubscribeArgs.DynamicProperties
            };

            SingleAction<UnsubscribeFailureArgs> onUnsubscribeFailure = this.OnUnsubscribeFailure;
            if (onUnsubscribeFailure != null)
            {
                this.RaiseAction<UnsubscribeFailureArgs>(onUnsubscribeFailure, args, "Client -> OnUnsubscribeFailure");
            }

            if (unsubscribeArgs.OnFailure != null)
            {
                retry = this.RaiseRetriable<UnsubscribeFailureArgs>(unsubscribeArgs.OnFailure, retry, args, "Client -> Unsubscribe -> OnFailure");
            }

            return retry;
        }

        /// <summary>
        /// Raises the OnUnsubscribeSuccess event.
        /// </summary>
        private void RaiseUnsubscribeSuccess(UnsubscribeArgs unsubscribeArgs, ClientResponseArgs responseArgs, bool forced)
        {
            // forced is true only for the local unsubscribes that RaiseForcedUnsubscribes reports
            // on disconnect and reconnect.
            UnsubscribeSuccessArgs args = new UnsubscribeSuccessArgs {
                _Channels = Client.GetChannelsForUnsubscribe(responseArgs.Response, unsubscribeArgs),
                Extensions = Client.GetExtensions(responseArgs.Response, unsubscribeArgs),
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this,
                DynamicProperties = unsubscribeArgs.DynamicProperties,
                _Forced = forced
            };

            SingleAction<UnsubscribeSuccessArgs> onUnsubscribeSuccess = this.OnUnsubscribeSuccess;
            if (onUnsubscribeSuccess != null)
            {
                this.RaiseAction<UnsubscribeSuccessArgs>(onUnsubscribeSuccess, args, "Client -> OnUnsubscribeSuccess");
            }

            if (unsubscribeArgs.OnSuccess != null)
            {
                this.RaiseAction<UnsubscribeSuccessArgs>(unsubscribeArgs.OnSuccess, args, "Client -> Unsubscribe -> OnSuccess");
            }
        }

        /// <summary>
        /// Raises the OnUnsubscribeComplete event.
        /// </summary>
        private void RaiseUnsubscribeComplete(UnsubscribeArgs unsubscribeArgs, ClientResponseArgs responseArgs, bool forced)
        {
            UnsubscribeCompleteArgs args = new UnsubscribeCompleteArgs {
                Extensions = Client.GetExtensions(responseArgs.Response, unsubscribeArgs),
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this,
                DynamicProperties = unsubscribeArgs.DynamicProperties,
                _Forced = forced
            };

            SingleAction<UnsubscribeCompleteArgs> onUnsubscribeComplete = this.OnUnsubscribeComplete;
            if (onUnsubscribeComplete != null)
            {
                this.RaiseAction<UnsubscribeCompleteArgs>(onUnsubscribeComplete, args, "Client -> OnUnsubscribeComplete");
            }

            if (unsubscribeArgs.OnComplete != null)
            {
                this.RaiseAction<UnsubscribeCompleteArgs>(unsubscribeArgs.OnComplete, args, "Client -> Unsubscribe -> OnComplete");
            }
        }

        /// <summary>
        /// Raises the OnPublishFailure event.
        /// </summary>
        private bool RaisePublishFailure(PublishArgs publishArgs, ClientResponseArgs responseArgs, bool retry)
        {
            // Channel and data are taken from the reply when present, otherwise from the args.
            PublishFailureArgs args = new PublishFailureArgs {
                _Channel = Client.GetChannelForPublish(responseArgs.Response, publishArgs),
                _DataJson = Client.GetDataJsonForPublish(responseArgs.Response, publishArgs),
                _DataBytes = Client.GetDataBytesForPublish(responseArgs.Response, publishArgs),
                Exception = responseArgs.Exception,
                Extensions = Client.GetExtensions(responseArgs.Response, publishArgs),
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this,
                DynamicProperties = publishArgs.DynamicProperties
            };

            SingleAction<PublishFailureArgs> onPublishFailure = this.OnPublishFailure;
            if (onPublishFailure != null)
            {
                this.RaiseAction<PublishFailureArgs>(onPublishFailure, args, "Client -> OnPublishFailure");
            }

            if (publishArgs.OnFailure != null)
            {
                retry = this.RaiseRetriable<PublishFailureArgs>(publishArgs.OnFailure, retry, args, "Client -> Publish -> OnFailure");
            }

            return retry;
        }

        /// <summary>
        /// Raises the OnPublishSuccess event.
        /// </summary>
        private void RaisePublishSuccess(PublishArgs publishArgs, ClientResponseArgs responseArgs)
        {
            PublishSuccessArgs args = new PublishSuccessArgs {
                _Channel = Client.GetChannelForPublish(responseArgs.Response, publishArgs),
                _DataJson = Client.GetDataJsonForPublish(responseArgs.Response, publishArgs),
                _DataBytes = Client.GetDataBytesForPublish(responseArgs.Response, publishArgs),
                Extensions = Client.GetExtensions(responseArgs.Response, publishArgs),
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this, 
                DynamicProperties = publishArgs.DynamicProperties  
            };

            SingleAction<PublishSuccessArgs> onPublishSuccess = this.OnPublishSuccess;
            if (onPublishSuccess != null)
            {
                this.RaiseAction<PublishSuccessArgs>(onPublishSuccess, args, "Client -> OnPublishSuccess");
            }

            if (publishArgs.OnSuccess != null)
            {
                this.RaiseAction<PublishSuccessArgs>(publishArgs.OnSuccess, args, "Client -> Publish -> OnSuccess");
            }
        }

        /// <summary>
        /// Raises the OnPublishComplete event.
        /// </summary>
        private void RaisePublishComplete(PublishArgs publishArgs, ClientResponseArgs responseArgs)
        {
            PublishCompleteArgs args = new PublishCompleteArgs {
                Extensions = Client.GetExtensions(responseArgs.Response, publishArgs),
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this, 
                DynamicProperties = publishArgs.DynamicProperties  
            };

            SingleAction<PublishCompleteArgs> onPublishComplete = this.OnPublishComplete;
            if (onPublishComplete != null)
            {
                this.RaiseAction<PublishCompleteArgs>(onPublishComplete, args, "Client -> OnPublishComplete");
            }

            if (publishArgs.OnComplete != null)
            {
                this.RaiseAction<PublishCompleteArgs>(publishArgs.OnComplete, args, "Client -> Publish -> OnComplete");
            }
        }

        /// <summary>
        /// Raises the OnNotifyFailure event.
        /// </summary>
        private bool RaiseNotifyFailure(NotifyArgs notifyArgs, ClientResponseArgs responseArgs, bool retry)
        {
            // Data is taken from the reply when present, otherwise from the args.
            NotifyFailureArgs args = new NotifyFailureArgs {
                _DataJson = Client.GetDataJsonForNotify(responseArgs.Response, notifyArgs),
                _DataBytes = Client.GetDataBytesForNotify(responseArgs.Response, notifyArgs),
                Exception = responseArgs.Exception,
                Extensions = Client.GetExtensions(responseArgs.Response, notifyArgs),
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this,
                DynamicProperties = notifyArgs.DynamicProperties
            };

            SingleAction<NotifyFailureArgs> onNotifyFailure = this.OnNotifyFailure;
            if (onNotifyFailure != null)
            {
                this.RaiseAction<NotifyFailureArgs>(onNotifyFailure, args, "Client -> OnNotifyFailure");
            }

            if (notifyArgs.OnFailure != null)
            {
                retry = this.RaiseRetriable<NotifyFailureArgs>(notifyArgs.OnFailure, retry, args, "Client -> Notify -> OnFailure");
            }

            return retry;
        }

        /// <summary>
        /// Raises the OnNotifySuccess event.
        /// </summary>
        private void RaiseNotifySuccess(NotifyArgs notifyArgs, ClientResponseArgs responseArgs)
        {
            NotifySuccessArgs args = new NotifySuccessArgs {
                _DataJson = Client.GetDataJsonForNotify(responseArgs.Response, notifyArgs),
                _DataBytes = Client.GetDataBytesForNotify(responseArgs.Response, notifyArgs),
                Extensions = Client.GetExtensions(responseArgs.Response, notifyArgs),
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this,
                DynamicProperties = notifyArgs.DynamicProperties
            };

            SingleAction<NotifySuccessArgs> onNotifySuccess = this.OnNotifySuccess;
            if (onNotifySuccess != null)
            {
                this.RaiseAction<NotifySuccessArgs>(onNotifySuccess, args, "Client -> OnNotifySuccess");
            }

            if (notifyArgs.OnSuccess != null)
            {
                this.RaiseAction<NotifySuccessArgs>(notifyArgs.OnSuccess, args, "Client -> Notify -> OnSuccess");
            }
        }

        /// <summary>
        /// Raises the OnNotifyComplete event.
        /// </summary>
        private void RaiseNotifyComplete(NotifyArgs notifyArgs, ClientResponseArgs responseArgs)
        {
            NotifyCompleteArgs args = new NotifyCompleteArgs {
                Extensions = Client.GetExtensions(responseArgs.Response, notifyArgs),
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this,
                DynamicProperties = notifyArgs.DynamicProperties
            };

            SingleAction<NotifyCompleteArgs> onNotifyComplete = this.OnNotifyComplete;
            if (onNotifyComplete != null)
            {
                this.RaiseAction<NotifyCompleteArgs>(onNotifyComplete, args, "Client -> OnNotifyComplete");
            }

            if (notifyArgs.OnComplete != null)
            {
                this.RaiseAction<NotifyCompleteArgs>(notifyArgs.OnComplete, args, "Client -> Notify -> OnComplete");
            }
        }

        /// <summary>
        /// Raises the OnServiceFailure event.
        /// </summary>
        private bool RaiseServiceFailure(ServiceArgs serviceArgs, ClientResponseArgs responseArgs, bool retry)
        {
            // Channel and data are taken from the reply when present, otherwise from the args.
            ServiceFailureArgs args = new ServiceFailureArgs {
                _Channel = Client.GetChannelForService(responseArgs.Response, serviceArgs),
                _DataJson = Client.GetDataJsonForService(responseArgs.Response, serviceArgs),
                _DataBytes = Client.GetDataBytesForService(responseArgs.Response, serviceArgs),
                Exception = responseArgs.Exception,
                Extensions = Client.GetExtensions(responseArgs.Response, serviceArgs),
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this,
                DynamicProperties = serviceArgs.DynamicProperties
            };

            SingleAction<ServiceFailureArgs> onServiceFailure = this.OnServiceFailure;
            if (onServiceFailure != null)
            {
                this.RaiseAction<ServiceFailureArgs>(onServiceFailure, args, "Client -> OnServiceFailure");
            }

            if (serviceArgs.OnFailure != null)
            {
                retry = this.RaiseRetriable<ServiceFailureArgs>(serviceArgs.OnFailure, retry, args, "Client -> Service -> OnFailure");
            }

            return retry;
        }

        /// <summary>
        /// Raises the OnServiceSuccess event.
        /// </summary>
        private void RaiseServiceSuccess(ServiceArgs serviceArgs, ClientResponseArgs responseArgs)
        {
            ServiceSuccessArgs args = new ServiceSuccessArgs {
                _Channel = Client.GetChannelForService(responseArgs.Response, serviceArgs),
                _DataJson = Client.GetDataJsonForService(responseArgs.Response, serviceArgs),
                _DataBytes = Client.GetDataBytesForService(responseArgs.Response, serviceArgs),
                Extensions = Client.GetExtensions(responseArgs.Response, serviceArgs),
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this, 
                DynamicProperties = serviceArgs.DynamicProperties  
            };

            SingleAction<ServiceSuccessArgs> onServiceSuccess = this.OnServiceSuccess;
            if (onServiceSuccess != null)
            {
                this.RaiseAction<ServiceSuccessArgs>(onServiceSuccess, args, "Client -> OnServiceSuccess");
            }

            if (serviceArgs.OnSuccess != null)
            {
                this.RaiseAction<ServiceSuccessArgs>(serviceArgs.OnSuccess, args, "Client -> Service -> OnSuccess");
            }
        }

        /// <summary>
        /// Raises the OnServiceComplete event.
        /// </summary>
        private void RaiseServiceComplete(ServiceArgs serviceArgs, ClientResponseArgs responseArgs)
        {
            ServiceCompleteArgs args = new ServiceCompleteArgs {
                Extensions = Client.GetExtensions(responseArgs.Response, serviceArgs),
                Timestamp = Client.GetTimestamp(responseArgs.Response),
                Client = this,
                DynamicProperties = serviceArgs.DynamicProperties
            };

            SingleAction<ServiceCompleteArgs> onServiceComplete = this.OnServiceComplete;
            if (onServiceComplete != null)
            {
                this.RaiseAction<ServiceCompleteArgs>(onServiceComplete, args, "Client -> OnServiceComplete");
            }

            if (serviceArgs.OnComplete != null)
            {
                this.RaiseAction<ServiceCompleteArgs>(serviceArgs.OnComplete, args, "Client -> Service -> OnComplete");
            }
        }

        /// <summary>
        /// Raises unsubscribes locally without making a network request.
        /// </summary>
        private void RaiseForcedUnsubscribes(BaseInputArgs inputArgs, ClientResponseArgs responseArgs)
        {
            // Builds one UnsubscribeArgs per channel and tag. Each copies the URL, sync flag,
            // retry flag and dynamic properties from the connect or disconnect args that triggered
            // it.
            List<UnsubscribeArgs> unsubscribeArgsList = new List<UnsubscribeArgs>();
            lock (this.SubscribedChannelsLock)
            {
                foreach (string tag in this.SubscribedChannels.Keys)
                {
                    foreach (string channel in this.SubscribedChannels[tag].Keys)
                    {
                        UnsubscribeArgs unsubscribeArgs = new UnsubscribeArgs(new string[] { channel }, tag) {
                            RequestUrl = inputArgs.RequestUrl,
                            Synchronous = inputArgs.Synchronous,
                            IsRetry = inputArgs.IsRetry,
                            Extensions = Client.GetExtensions(responseArgs.Response, inputArgs),
                            DynamicProperties = inputArgs.DynamicProperties
                        };
                        unsubscribeArgsList.Add(unsubscribeArgs);
                    }
                }
            }
            // Events are raised after the lock is released, so handlers do not run while
            // SubscribedChannelsLock is held. Only success and complete fire, with forced set.
            foreach (UnsubscribeArgs unsubscribeArgs in unsubscribeArgsList)
            {
                this.RaiseUnsubscribeSuccess(unsubscribeArgs, responseArgs, true);
                this.RaiseUnsubscribeComplete(unsubscribeArgs, responseArgs, true);
            }
        }

        /// <summary>
        /// Raises unbinds locally without making a network request.
        /// </summary>
        private void RaiseForcedUnbinds(BaseInputArgs inputArgs, ClientResponseArgs responseArgs)
        {
            // Builds one UnbindArgs per bound record, in the same way.
            List<UnbindArgs> unbindArgsList = new List<UnbindArgs>();
            lock (this.BoundRecordsLock)
            {
                foreach (string key in this.BoundRecords.Keys)
                {
                    UnbindArgs unbindArgs = new UnbindArgs(new Record[] { this.BoundRecords[key] }) {
                        RequestUrl = inputArgs.RequestUrl,
                        Synchronous = inputArgs.Synchronous,
                        IsRetry = inputArgs.IsRetry,
                        Extensions = Client.GetExtensions(responseArgs.Response, inputArgs),
                        DynamicProperties = inputArgs.DynamicProperties
                    };
                    unbindArgsList.Add(unbindArgs);
                }
            }
            // Events are raised after BoundRecordsLock is released; only success and complete
            // fire, with forced set.
            foreach (UnbindArgs unbindArgs in unbindArgsList)
            {
                this.RaiseUnbindSuccess(unbindArgs, responseArgs, true);
                this.RaiseUnbindComplete(unbindArgs, responseArgs, true);
            }
        }

        /// <summary>
        /// Helper method for resolving output channel in events.
        /// </summary>
        private static string GetChannelForPublish(Message response, PublishArgs publishArgs)
        {
            // Prefers the value the server echoed. It falls back to the request args when there is
            // no reply, as after a transport error, or when the reply lacks the field. The data
            // helpers below follow the same rule.
            if (response == null)
            {
                return publishArgs._Channel;
            }
            if (response.Channel == null)
            {
                return publishArgs._Channel;
            }
            return response.Channel;
        }

        /// <summary>
        /// Helper method for resolving output channel in events.
        /// </summary>
        private static string GetChannelForService(Message response, ServiceArgs serviceArgs)
        {
            if (response == null)
            {
                return serviceArgs._Channel;
            }
            if (response.Channel == null)
            {
                return serviceArgs._Channel;
            }
            return response.Channel;
        }

        /// <summary>
        /// Helper method for resolving output JSON data in events.
        /// </summary>
        private static string GetDataJsonForPublish(Message response, PublishArgs publishArgs)
        {
            if (response == null)
            {
                return publishArgs._DataJson;
            }
            if (response.DataJson == null)
            {
                return publishArgs._DataJson;
            }
            return response.DataJson;
        }

        /// <summary>
        /// Helper method for resolving output byte[] data in events.
        /// </summary>
        private static byte[] GetDataBytesForPublish(Message response, PublishArgs publishArgs)
        {
            if (response == null)
            {
                return publishArgs._DataBytes;
            }
            if (response.DataBytes == null)
            {
                return publishArgs._DataBytes;
            }
            return response.DataBytes;
        }

        /// <summary>
        /// Helper method for resolving output JSON data in events.
        /// </summary>
        private static string GetDataJsonForNotify(Message response, NotifyArgs notifyArgs)
        {
            if (response == null)
            {
                return notifyArgs._DataJson;
            }
            if (response.DataJson == null)
            {
                return notifyArgs._DataJson;
            }
            return response.DataJson;
        }

        /// <summary>
        /// Helper method for resolving output byte[] data in events.
        /// </summary>
        private static byte[] GetDataBytesForNotify(Message response, NotifyArgs notifyArgs)
        {
            if (response == null)
            {
                return notifyArgs._DataBytes;
            }
            if (response.DataBytes == null)
            {
                return notifyArgs._DataBytes;
            }
            return response.DataBytes;
        }

        /// <summary>
        /// Helper method for resolving output JSON data in events.
        /// </summary>
        private static string GetDataJsonForService(Message response, ServiceArgs serviceArgs)
        {
            if (response == null)
            {
                return serviceArgs._DataJson;
            }
            if (response.DataJson == null)
            {
                return serviceArgs._DataJson;
            }
            return response.DataJson;
        }

        /// <summary>
        /// Helper method for resolving output byte[] data in events.
        /// </summary>
        private static byte[] GetDataBytesForService(Message response, ServiceArgs serviceArgs)
        {
            if (response == null)
            {
                return serviceArgs._DataBytes;
            }
            if (response.DataBytes == null)
            {
                return serviceArgs._DataBytes;
            }
            return response.DataBytes;
        }

        /// <summary>
        /// Helper method for resolving a list of bound records.
        /// </summary>
        private static Record[] GetRecordsForBind(Message response, BindArgs bindArgs)
        {
            // Same fallback rule, applied to records.
            if (response == null)
            {
                return bindArgs._Records;
            }
            if (response.Records == null)
            {
                return bindArgs._Records;
            }
            return response.Records;
        }

        /// <summary>
        /// Helper method for resolving a list of bound records.
        /// </summary>
        private static Record[] GetRecordsForUnbind(Message response, UnbindArgs unbindArgs)
        {
            if (response == null)
            {
                return unbindArgs._Records;
            }
            if (response.Records == null)
            {
                return unbindArgs._Records;
            }
            return response.Records;
        }

        /// <summary>
        /// Helper method for resolving a list of subscribed channels.
        /// </summary>
        private static string[] GetChannelsForSubscribe(Message response, SubscribeArgs subscribeArgs)
        {
            // Same fallback rule, applied to channels.
            if (response == null)
            {
                return subscribeArgs._Channels;
            }
            if (response.Channels == null)
            {
                return subscribeArgs._Channels;
            }
            return response.Channels;
        }

        /// <summary>
        /// Helper method for resolving a list of unsubscribed channels.
        /// </summary>
        private static string[] GetChannelsForUnsubscribe(Message response, UnsubscribeArgs unsubscribeArgs)
        {
            if (response == null)
            {
                return unsubscribeArgs._Channels;
            }
            if (response.Channels == null)
            {
                return unsubscribeArgs._Channels;
            }
            return response.Channels;
        }

        /// <summary>
        /// Helper method for resolving extensions in events.
        /// </summary>
        private static Extensions GetExtensions(Message response, Extensible methodArgs)
        {
            // Unlike the helpers above, any reply wins here, even one whose Extensions is null.
            if (response != null)
            {
                return response.Extensions;
            }
            return methodArgs.Extensions;
        }

        /// <summary>
        /// Helper method for resolving the timestamp in events.
        /// </summary>
        private static DateTime? GetTimestamp(Message response)
        {
            // Null when there is no reply, so failure events from transport errors carry no
            // timestamp.
            if (response != null)
            {
                return response.Timestamp;
            }
            return null;
        }

        /// <summary>
        /// Generic event raising method.
        /// </summary>
        private void RaiseEvent<T>(DoubleAction<Client, T> eventMethod, T args, string eventName) where T : BaseClientEventArgs
        {
            // Client is set even when no handler is attached. Handler exceptions are reported like
            // callback exceptions and do not propagate.
            args.Client = this;
            if (eventMethod != null)
            {
                try
                {
                    eventMethod(this, args);
                }
                catch (Exception e)
                {
                    if (!this.RaiseUnhandledException(e))
                    {
                        AsyncException.AsyncThrow(e, string.Format("Client -> {0}", eventName));
                    }
                }
            }
        }

        /// <summary>
        /// Raises the request events.
        /// </summary>
        private bool RaiseRequestEvent<T>(DoubleAction<Client, T> eventMethod, T args, string eventName) where T : BaseClientRequestEventArgs
        {
            this.RaiseEvent<T>(eventMethod, args, eventName);
            // False when a handler set Cancel. The Perform* method then skips the request
            // entirely, with no response, end or completion callbacks.
            return !args.Cancel;
        }

        /// <summary>
        /// Raises the response events.
        /// </summary>
        private void RaiseResponseEvent<T>(DoubleAction<Client, T> eventMethod, T args, string eventName, ClientResponseArgs responseArgs) where T : BaseClientResponseEventArgs
        {
            // Exception and Response are copied from the result before raising.
            args.Exception = responseArgs.Exception;
            args.Response = responseArgs.Response;
            this.RaiseEvent<T>(eventMethod, args, eventName);
        }

        /// <summary>
        /// Raises the complete events.
        /// </summary>
        private void RaiseCompleteEvent<T>(DoubleAction<Client, T> eventMethod, T args, string eventName, ClientResponseArgs responseArgs) where T : BaseClientEndEventArgs
        {
            // Same as response events, for the end stage.
            args.Exception = responseArgs.Exception;
            args.Response = responseArgs.Response;
            this.RaiseEvent<T>(eventMethod, args, eventName);
        }

        #endregion

        #region Client Events

        /// <summary>
        /// Occurs before a client sends a request.
        /// </summary>
        public static event DoubleAction<Client, ClientConnectRequestArgs> OnConnectRequest;
        /// <summary>
        /// Occurs after a client sends a request.
        /// </summary>
        public static event DoubleAction<Client, ClientConnectResponseArgs> OnConnectResponse;
        /// <summary>
        /// Occurs after a client has completed a request.
        /// </summary>
        public static event DoubleAction<Client, ClientConnectEndArgs> OnConnectEnd;
        /// <summary>
        /// Occurs before a client sends a request.
        /// </summary>
        public static event DoubleAction<Client, ClientDisconnectRequestArgs> OnDisconnectRequest;
        /// <summary>
        /// Occurs after a client sends a request.
        /// </summary>
        public static event DoubleAction<Client, ClientDisconnectResponseArgs> OnDisconnectResponse;
        /// <summary>
        /// Occurs after a client has completed a request.
        /// </summary>
        public static event DoubleAction<Client, ClientDisconnectEndArgs> OnDisconnectEnd;
        /// <summary>
        /// Occurs before a client sends a request.
        /// </summary>
        public static event DoubleAction<Client, ClientBindRequestArgs> OnBindRequest;
        /// <summary>
        /// Occurs after a client sends a request.
        /// </summary>
        public static event DoubleAction<Client, ClientBindResponseArgs> OnBindResponse;
        /// <summary>
        /// Occurs after a client has completed a request.
        /// </summary>
        public static event DoubleAction<Client, ClientBindEndArgs> OnBindEnd;
        /// <summary>
        /// Occurs before a client sends a request.
        /// </summary>
        public static event DoubleAction<Client, ClientUnbindRequestArgs> OnUnbindRequest;
        /// <summary>
        /// Occurs after a client sends a request.
        /// </summary>
        public static event DoubleAction<Client, ClientUnbindResponseArgs> OnUnbindResponse;
        /// <summary>
        /// Occurs after a client has completed a request.
        /// </summary>
        public static event DoubleAction<Client, ClientUnbindEndArgs> OnUnbindEnd;
        /// <summary>
        /// Occurs before a client sends a request.
        /// </summary>
        public static event DoubleAction<Client, ClientSubscribeRequestArgs> OnSubscribeRequest;
        /// <summary>
        /// Occurs after a client sends a request.
        /// </summary>
        public static event DoubleAction<Client, ClientSubscribeResponseArgs> OnSubscribeResponse;
        /// <summary>
        /// Occurs after a client has completed a request.
        /// </summary>
        public static event DoubleAction<Client, ClientSubscribeEndArgs> OnSubscribeEnd;
        /// <summary>
        /// Occurs before a client sends a request.
        /// </summary>
        public static event DoubleAction<Client, ClientUnsubscribeRequestArgs> OnUnsubscribeRequest;
        /// <summary>
        /// Occurs after a client sends a request.
        /// </summary>
        public static event DoubleAction<Client, ClientUnsubscribeResponseArgs> OnUnsubscribeResponse;
        /// <summary>
        /// Occurs after a client has completed a request.
        /// </summary>
        public static event DoubleAction<Client, ClientUnsubscribeEndArgs> OnUnsubscribeEnd;
        /// <summary>
        /// Occurs before a client sends a request.
        /// </summary>
        public static event DoubleAction<Client, ClientPublishRequestArgs> OnPublishRequest;
        /// <summary>
        /// Occurs after a client sends a request.
        /// </summary>
        public static event DoubleAction<Client, ClientPublishResponseArgs> OnPublishResponse;
        /// <summary>
        /// Occurs after a client has completed a request.
        /// </summary>
        public static event DoubleAction<Client, ClientPublishEndArgs> OnPublishEnd;
        /// <summary>
        /// Occurs before a client sends a request.
        /// </summary>
        public static event DoubleAction<Client, ClientNotifyRequestArgs> OnNotifyRequest;
        /// <summary>
        /// Occurs after a client sends a request.
        /// </summary>
        public static event DoubleAction<Client, ClientNotifyResponseArgs> OnNotifyResponse;
        /// <summary>
        /// Occurs after a client has completed a request.
        /// </summary>
        public static event DoubleAction<Client, ClientNotifyEndArgs> OnNotifyEnd;
        /// <summary>
        /// Occurs before a client sends a request.
        /// </summary>
        public static event DoubleAction<Client, ClientServiceRequestArgs> OnServiceRequest;
        /// <summary>
        /// Occurs after a client sends a request.
        /// </summary>
        public static event DoubleAction<Client, ClientServiceResponseArgs> OnServiceResponse;
        /// <summary>
        /// Occurs after a client has completed a request.
        /// </summary>
        public static event DoubleAction<Client, ClientServiceEndArgs> OnServiceEnd;

        #endregion

        #region Misc Methods

        /// <summary>
        /// Retrieves the channels the Client is currently subscribed to, across all subscribe tags.
        /// </summary>
        public string[] GetSubscribedChannels()
        {
            // Flattens all tags, so a channel subscribed under two tags appears twice.
            List<string> channelList = new List<string>();
            lock (this.SubscribedChannelsLock)
            {
                foreach (string tag in this.SubscribedChannels.Keys)
                {
                    foreach (string channel in this.SubscribedChannels[tag].Keys)
                    {
                        channelList.Add(channel);
                    }
                }
            }
            return channelList.ToArray();
        }

        /// <summary>
        /// Retrieves the channels the Client is currently subscribed to for a particular tag.
        /// </summary>
        public string[] GetSubscribedChannels(string tag)
        {
            List<string> channelList = new List<string>();
            Dictionary<string, object> channels = null;
            lock (this.SubscribedChannelsLock)
            {
                // An unknown tag gives an empty array.
                if (!this.SubscribedChannels.TryGetValue(tag, out channels))
                {
                    channels = null;
                }
            }
            if (channels != null)
            {
                foreach (string channel in channels.Keys)
                {
                    channelList.Add(channel);
                }
            }
            return channelList.ToArray();
        }

        /// <summary>
        /// Retrieves the records the Client is currently bound to.
        /// </summary>
        public Dictionary<string, Record> GetBoundRecords()
        {
            // Returns a new dictionary of Duplicate() results, so adding or removing keys in it
            // does not change the client's own map.
            Dictionary<string, Record> boundRecords = new Dictionary<string, Record>();
            lock (this.BoundRecordsLock)
            {
                foreach (string key in this.BoundRecords.Keys)
                {
                    boundRecords[key] = this.BoundRecords[key].Duplicate();
                }
            }
            return boundRecords;
        }

        #endregion

        #region Async Method Wrappers

        /// <summary>
        /// Wrapper for the async Connect method. Returns an awaitable task to await the Connect response.
        /// </summary>
        public System.Threading.Tasks.Task<ConnectSuccessArgs> ConnectAsync()
        {
            return this.ConnectAsync(new ConnectArgs());
        }

        /// <summary>
        /// Wrapper for the async Connect method. Returns an awaitable task to await the Connect response.
        /// </summary>
        public System.Threading.Tasks.Task<ConnectSuccessArgs> ConnectAsync(ConnectArgs connectArgs)
        {
            // Wraps the caller's OnSuccess and OnFailure in callbacks that also complete the task,
            // while the originals still run. The args object is modified in place, so passing it
            // again wraps the wrappers.
            System.Threading.Tasks.TaskCompletionSource<ConnectSuccessArgs> tcs = new System.Threading.Tasks.TaskCompletionSource<ConnectSuccessArgs>();
            SingleAction<ConnectSuccessArgs> onSuccess = connectArgs.OnSuccess;
            SingleAction<ConnectFailureArgs> onFailure = connectArgs.OnFailure;

            connectArgs.OnSuccess = (e) =>
            {
                if (onSuccess != null)
                {
                    onSuccess(e);
                }
                // TrySetResult has no effect once the task has completed.
                tcs.TrySetResult(e);
            };

            connectArgs.OnFailure = (e) =>
            {
                if (onFailure != null)
                {
                    onFailure(e);
                }
                // The first failure faults the task, even if the original OnFailure asks for a
                // retry that later succeeds.
                tcs.TrySetException(e.Exception);
            };

            // A failure raised synchronously, such as "Client is already connected.", faults the
            // task before it is returned. If OnConnectRequest cancels, neither callback runs and
            // the task never completes.
            this.Connect(connectArgs);

            return tcs.Task;
        }

        /// <summary>
        /// Wrapper for the async Disconnect method. Returns an awaitable task to await the success/failure of the Disconnect.
        /// </summary>
        public System.Threading.Tasks.Task<DisconnectCompleteArgs> DisconnectAsync()
        {
            return this.DisconnectAsync(new DisconnectArgs());
        }

        /// <summary>
        /// Wrapper for the async Disconnect method. Returns an awaitable task to await the success/failure of the Disconnect.
        /// </summary>
        public System.Threading.Tasks.Task<DisconnectCompleteArgs> DisconnectAsync(DisconnectArgs disconnectArgs)
        {
            // Completes from OnComplete: success when its args carry no exception, faulted
            // otherwise, e.g. for "Client is already disconnecting."
            System.Threading.Tasks.TaskCompletionSource<DisconnectCompleteArgs> tcs = new System.Threading.Tasks.TaskCompletionSource<DisconnectCompleteArgs>();
            SingleAction<DisconnectCompleteArgs> onComplete = disconnectArgs.OnComplete;

            disconnectArgs.OnComplete = (e) =>
            {
                if (onComplete != null)
                {
                    onComplete(e);
                }

                if (e.Exception == null)
                {
                    tcs.TrySetResult(e);
                }
                else
                {
                    tcs.TrySetException(e.Exception);
                }
            };

            // Disconnecting while not connected completes the task before this returns.
            this.Disconnect(disconnectArgs);

            return tcs.Task;
        }

        /// <summary>
        /// Wrapper for the async Subscribe method. Returns an awaitable task to await the Subscribe response.
        /// </summary>
        public System.Threading.Tasks.Task<SubscribeSuccessArgs> SubscribeAsync(SubscribeArgs subscribeArgs)
        {
            // Same wrapping as ConnectAsync: the caller's callbacks still run, the task completes
            // on the first success or failure, and the args keep the wrappers. Validation errors
            // throw from this call instead of faulting the task.
            System.Threading.Tasks.TaskCompletionSource<SubscribeSuccessArgs> tcs = new System.Threading.Tasks.TaskCompletionSource<SubscribeSuccessArgs>();
            SingleAction<SubscribeSuccessArgs> onSuccess = subscribeArgs.OnSuccess;
            SingleAction<SubscribeFailureArgs> onFailure = subscribeArgs.OnFailure;

            subscribeArgs.OnSuccess = (e) =>
            {
                if (onSuccess != null)
                {
                    onSuccess(e);
                }
                tcs.TrySetResult(e);
            };

            subscribeArgs.OnFailure = (e) =>
            {
                if (onFailure != null)
                {
                    onFailure(e);
                }
                tcs.TrySetException(e.Exception);
            };

            this.Subscribe(subscribeArgs);

            return tcs.Task;
        }

        /// <summary>
        /// Wrapper for the async Unsubscribe method. Returns an awaitable task to await the Unsubscribe response.
        /// </summary>
        public System.Threading.Tasks.Task<UnsubscribeSuccessArgs> UnsubscribeAsync(UnsubscribeArgs unsubscribeArgs)
        {
            // Same wrapping as ConnectAsync. Forced unsubscribes on disconnect use new args, so
            // they do not complete this task.
            System.Threading.Tasks.TaskCompletionSource<UnsubscribeSuccessArgs> tcs = new System.Threading.Tasks.TaskCompletionSource<UnsubscribeSuccessArgs>();
            SingleAction<UnsubscribeSuccessArgs> onSuccess = unsubscribeArgs.OnSuccess;
            SingleAction<UnsubscribeFailureArgs> onFailure = unsubscribeArgs.OnFailure;

            unsubscribeArgs.OnSuccess = (e) =>
            {
                if (onSuccess != null)
                {
                    onSuccess(e);
                }
                tcs.TrySetResult(e);
            };

            unsubscribeArgs.OnFailure = (e) =>
            {
                if (onFailure != null)
                {
                    onFailure(e);
                }
                tcs.TrySetException(e.Exception);
            };

            this.Unsubscribe(unsubscribeArgs);

            return tcs.Task;
        }

        /// <summary>
        /// Wrapper for the async Bind method. Returns an awaitable task to await the Bind response.
        /// </summary>
        public System.Threading.Tasks.Task<BindSuccessArgs> BindAsync(BindArgs bindArgs)
        {
            // Same wrapping as ConnectAsync. A rebind after reconnect reuses these args, and
            // TrySetResult leaves the already-completed task unchanged.
            System.Threading.Tasks.TaskCompletionSource<BindSuccessArgs> tcs = new System.Threading.Tasks.TaskCompletionSource<BindSuccessArgs>();
            SingleAction<BindSuccessArgs> onSuccess = bindArgs.OnSuccess;
            SingleAction<BindFailureArgs> onFailure = bindArgs.OnFailure;

            bindArgs.OnSuccess = (e) =>
            {
                if (onSuccess != null)
                {
                    onSuccess(e);
                }
                tcs.TrySetResult(e);
            };

            bindArgs.OnFailure = (e) =>
            {
                if (onFailure != null)
                {
                    onFailure(e);
                }
                tcs.TrySetException(e.Exception);
            };

            this.Bind(bindArgs);

            return tcs.Task;
        }

        /// <summary>
        /// Wrapper for the async Unbind method. Returns an awaitable task to await the Unbind response.
        /// </summary>
        public System.Threading.Tasks.Task<UnbindSuccessArgs> UnbindAsync(UnbindArgs unbindArgs)
        {
            // Same wrapping as ConnectAsync. Forced unbinds on disconnect use new args, so they do
            // not complete this task.
            System.Threading.Tasks.TaskCompletionSource<UnbindSuccessArgs> tcs = new System.Threading.Tasks.TaskCompletionSource<UnbindSuccessArgs>();
            SingleAction<UnbindSuccessArgs> onSuccess = unbindArgs.OnSuccess;
            SingleAction<UnbindFailureArgs> onFailure = unbindArgs.OnFailure;

            unbindArgs.OnSuccess = (e) =>
            {
                if (onSuccess != null)
                {
                    onSuccess(e);
                }
                tcs.TrySetResult(e);
            };

            unbindArgs.OnFailure = (e) =>
            {
                if (onFailure != null)
                {
                    onFailure(e);
                }
                tcs.TrySetException(e.Exception);
            };

            this.Unbind(unbindArgs);

            return tcs.Task;
        }

        /// <summary>
        /// Wrapper for the async Publish method. Returns an awaitable task to await the Publish response.
        /// </summary>
        public System.Threading.Tasks.Task<PublishSuccessArgs> PublishAsync(PublishArgs publishArgs)
        {
            // Same wrapping as ConnectAsync. An empty channel or empty data throws from this call
            // instead of faulting the task.
            System.Threading.Tasks.TaskCompletionSource<PublishSuccessArgs> tcs = new System.Threading.Tasks.TaskCompletionSource<PublishSuccessArgs>();
            SingleAction<PublishSuccessArgs> onSuccess = publishArgs.OnSuccess;
            SingleAction<PublishFailureArgs> onFailure = publishArgs.OnFailure;

            publishArgs.OnSuccess = (e) =>
            {
                if (onSuccess != null)
                {
                    onSuccess(e);
                }
                tcs.TrySetResult(e);
            };

            publishArgs.OnFailure = (e) =>
            {
                if (onFailure != null)
                {
                    onFailure(e);
                }
                tcs.TrySetException(e.Exception);
            };

            this.Publish(publishArgs);

            return tcs.Task;
        }

        /// <summary>
        /// Wrapper for the async Notify method. Returns an awaitable task to await the Notify response.
        /// </summary>
        public System.Threading.Tasks.Task<NotifySuccessArgs> NotifyAsync(NotifyArgs notifyArgs)
        {
            // Same wrapping as ConnectAsync; empty data throws from this call.
            System.Threading.Tasks.TaskCompletionSource<NotifySuccessArgs> tcs = new System.Threading.Tasks.TaskCompletionSource<NotifySuccessArgs>();
            SingleAction<NotifySuccessArgs> onSuccess = notifyArgs.OnSuccess;
            SingleAction<NotifyFailureArgs> onFailure = notifyArgs.OnFailure;

            notifyArgs.OnSuccess = (e) =>
            {
                if (onSuccess != null)
                {
                    onSuccess(e);
                }
                tcs.TrySetResult(e);
            };

            notifyArgs.OnFailure = (e) =>
            {
                if (onFailure != null)
                {
                    onFailure(e);
                }
                tcs.TrySetException(e.Exception);
            };

            this.Notify(notifyArgs);

            return tcs.Task;
        }

        /// <summary>
        /// Wrapper for the async Service method. Returns an awaitable task to await the Service response.
        /// </summary>
        public System.Threading.Tasks.Task<ServiceSuccessArgs> ServiceAsync(ServiceArgs serviceArgs)
        {
            // Same wrapping as ConnectAsync; an empty channel throws from this call.
            System.Threading.Tasks.TaskCompletionSource<ServiceSuccessArgs> tcs = new System.Threading.Tasks.TaskCompletionSource<ServiceSuccessArgs>();
            SingleAction<ServiceSuccessArgs> onSuccess = serviceArgs.OnSuccess;
            SingleAction<ServiceFailureArgs> onFailure = serviceArgs.OnFailure;

            serviceArgs.OnSuccess = (e) =>
            {
                if (onSuccess != null)
                {
                    onSuccess(e);
                }
                tcs.TrySetResult(e);
            };

            serviceArgs.OnFailure = (e) =>
            {
                if (onFailure != null)
                {
                    onFailure(e);
                }
                tcs.TrySetException(e.Exception);
            };

            this.Service(serviceArgs);

            return tcs.Task;
        }

        #endregion
    }
}
