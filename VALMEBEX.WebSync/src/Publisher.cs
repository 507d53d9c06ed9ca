using System;
using System.Collections.Generic;
using VALMEBEX;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Publishes messages, notifications, and requests to a WebSync server.
    /// </summary>
    public class Publisher : BaseClient
    {
        #region Constructors
        
        /// <summary>
        /// Initializes a new publisher, with the specified request URL.
        /// </summary>
        /// <param name="requestUrl">The URL to which all requests are sent.</param>
        public Publisher(string requestUrl)
        {
            RequestUrl = requestUrl;
        }
        
        #endregion
        
        #region Events
        
        /// <summary>
        /// Raised when a publish request is about to be processed by the server.
        /// </summary>
        public static event DoubleAction<Publisher, PublisherPublishRequestArgs> OnPublishRequest;
        
        /// <summary>
        /// Raised after a publish response has been processed.
        /// </summary>
        public static event DoubleAction<Publisher, PublisherPublishResponseArgs> OnPublishResponse;
        
        /// <summary>
        /// Raised when a notify request is about to be processed by the server.
        /// </summary>
        public static event DoubleAction<Publisher, PublisherNotifyRequestArgs> OnNotifyRequest;
        
        /// <summary>
        /// Raised after a notify response has been processed.
        /// </summary>
        public static event DoubleAction<Publisher, PublisherNotifyResponseArgs> OnNotifyResponse;
        
        /// <summary>
        /// Raised when a service request is about to be processed by the server.
        /// </summary>
        public static event DoubleAction<Publisher, PublisherServiceRequestArgs> OnServiceRequest;
        
        /// <summary>
        /// Raised after a service response has been processed.
        /// </summary>
        public static event DoubleAction<Publisher, PublisherServiceResponseArgs> OnServiceResponse;
        
        #endregion
        
        #region Notify
        
        /// <summary>
        /// Sends a notification to a client.
        /// </summary>
        /// <param name="clientId">The unique identifier for the client to notify.</param>
        /// <param name="dataJson">The custom data to send in JSON format.</param>
        /// <returns>The notification with any server-assigned values.</returns>
        public Notification Notify(Guid clientId, string dataJson)
        {
            return Notify(new Notification(clientId, dataJson));
        }
        /// <summary>
        /// Sends a notification to a client.
        /// </summary>
        /// <param name="clientId">The unique identifier for the client to notify.</param>
        /// <param name="dataBytes">The custom data to send in raw bytes format.</param>
        /// <returns>The notification with any server-assigned values.</returns>
        public Notification Notify(Guid clientId, byte[] dataBytes)
        {
            return Notify(new Notification(clientId, dataBytes));
        }
        /// <summary>
        /// Sends a notification to a client.
        /// </summary>
        /// <param name="clientId">The unique identifier for the client to notify.</param>
        /// <param name="dataJson">The custom data to send in JSON format.</param>
        /// <param name="tag">A custom identifier that can be used to match notify requests/responses.</param>
        /// <returns>The notification with any server-assigned values.</returns>
        public Notification Notify(Guid clientId, string dataJson, string tag)
        {
            return Notify(new Notification(clientId, dataJson, tag));
        }
        /// <summary>
        /// Sends a notification to a client.
        /// </summary>
        /// <param name="clientId">The unique identifier for the client to notify.</param>
        /// <param name="dataBytes">The custom data to send in raw bytes format.</param>
        /// <param name="tag">A custom identifier that can be used to match notify requests/responses.</param>
        /// <returns>The notification with any server-assigned values.</returns>
        public Notification Notify(Guid clientId, byte[] dataBytes, string tag)
        {
            return Notify(new Notification(clientId, dataBytes, tag));
        }
        /// <summary>
        /// Sends a notification to a client.
        /// </summary>
        /// <param name="notification">The notification to send to the client.  Be sure to set the ClientId.</param>
        /// <returns>The notification, or null if the notification was cancelled by a OnNotifyRequest event handler.</returns>
        public Notification Notify(Notification notification)
        {
            // Returns null when an OnNotifyRequest handler cancels. Otherwise Send guarantees a
            // non-empty response array, so index 0 exists.
            Notification[] responseNotifications = NotifyMany(new Notification[] { notification });
            if (responseNotifications == null || responseNotifications.Length == 0) { return null; }
            return responseNotifications[0];
        }
        /// <summary>
        /// Sends multiple notifications in a single request.
        /// </summary>
        /// <param name="notifications">The notifications to send.  Be sure to set the ClientId of each notification.</param>
        /// <returns>The notifications with any server-assigned values.</returns>
        public Notification[] NotifyMany(Notification[] notifications)
        {
            // Rejecting null or empty input here means a request event is never raised for
            // nothing.
            if (notifications == null || notifications.Length == 0)
            {
                throw new Exception("notifications cannot be null/empty.");
            }
            return PerformNotify(notifications);
        }
        private Notification[] PerformNotify(Notification[] requestNotifications)
        {
            // Request handlers receive the same array that is sent, so changes they make to the
            // notifications are included in the request.
            bool cancelled = !RaiseRequestEvent<PublisherNotifyRequestArgs>(OnNotifyRequest, new PublisherNotifyRequestArgs() { Requests = requestNotifications });
            if (!cancelled)
            {
                Message[] requestMessages = Notification.ToMessages(requestNotifications);
                PublisherResponseArgs responseArgs = Send(requestMessages, RequestUrl);
                Message[] responseMessages = responseArgs.Responses;
                Notification[] responseNotifications = Notification.FromMessages(responseMessages);
                // The response event is raised before any exception is thrown, so handlers are
                // notified of both successes and failures.
                RaiseResponseEvent<PublisherNotifyResponseArgs>(
                    OnNotifyResponse,
                    new PublisherNotifyResponseArgs() { Requests = requestNotifications, Responses = responseNotifications },
                    responseArgs);
                // This throws the exception captured by Send, after OnNotifyResponse has run.
                // Responses is null in this case, so it is not read further.
                if (responseArgs.Exception != null) { throw responseArgs.Exception; }
                return responseNotifications;
            }
            return null;
        }
        
        #endregion
        
        #region Publish
        
        /// <summary>
        /// Sends a publication to all clients on a channel.
        /// </summary>
        /// <param name="channel">The name of the Bayeux channel to publish the data to.</param>
        /// <param name="dataJson">The custom data to send in JSON format.</param>
        /// <returns>The publication.</returns>
        public Publication Publish(string channel, string dataJson)
        {
            return Publish(new Publication(channel, dataJson));
        }
        /// <summary>
        /// Sends a publication to all clients on a channel.
        /// </summary>
        /// <param name="channel">The name of the Bayeux channel to publish the data to.</param>
        /// <param name="dataBytes">The custom data to send in raw bytes format.</param>
        /// <returns>The publication.</returns>
        public Publication Publish(string channel, byte[] dataBytes)
        {
            return Publish(new Publication(channel, dataBytes));
        }
        /// <summary>
        /// Sends a publication to all clients on a channel.
        /// </summary>
        /// <param name="channel">The name of the Bayeux channel to publish the data to.</param>
        /// <param name="dataJson">The custom data to send in JSON format.</param>
        /// <param name="tag">A custom identifier that can be used to match publish requests/responses.</param>
        /// <returns>The publication.</returns>
        public Publication Publish(string channel, string dataJson, string tag)
        {
            return Publish(new Publication(channel, dataJson, tag));
        }
        /// <summary>
        /// Sends a publication to all clients on a channel.
        /// </summary>
        /// <param name="channel">The name of the Bayeux channel to publish the data to.</param>
        /// <param name="dataBytes">The custom data to send in raw bytes format.</param>
        /// <param name="tag">A custom identifier that can be used to match publish requests/responses.</param>
        /// <returns>The publication.</returns>
        public Publication Publish(string channel, byte[] dataBytes, string tag)
        {
            return Publish(new Publication(channel, dataBytes, tag));
        }
        /// <summary>
        /// Publishes data to a channel.
        /// </summary>
        /// <param name="publication">The publication to publish.  Be sure to set the BayeuxChannel.</param>
        /// <returns>The publication, or null if the publication was cancelled by a OnPublishRequest event handler.</returns>
        public Publication Publish(Publication publication)
        {
            // Returns null when an OnPublishRequest handler cancels. A completed send yields at
            // least one response.
            Publication[] responsePublications = PublishMany(new Publication[] { publication });
            if (responsePublications == null || responsePublications.Length == 0) { return null; }
            return responsePublications[0];
        }
        /// <summary>
        /// Publishes multiple pieces of data in a single request.
        /// </summary>
        /// <param name="publications">The publications to publish.  Be sure to set the BayeuxChannel of each publication.</param>
        /// <returns>The publications, or null if the publications were cancelled by a OnPublishRequest event handler.</returns>
        public Publication[] PublishMany(Publication[] publications)
        {
            if (publications == null || publications.Length == 0)
            {
                throw new Exception("publications cannot be null/empty.");
            }
            return PerformPublish(publications);
        }
        private Publication[] PerformPublish(Publication[] requestPublications)
        {
            // Request handlers get the publication array before it is turned into messages, so
            // their edits are included in the request.
            bool cancelled = !RaiseRequestEvent<PublisherPublishRequestArgs>(OnPublishRequest, new PublisherPublishRequestArgs() { Requests = requestPublications });
            if (!cancelled)
            {
                Message[] requestMessages = Publication.ToMessages(requestPublications);
                PublisherResponseArgs responseArgs = Send(requestMessages, RequestUrl);
                Message[] responseMessages = responseArgs.Responses;
                Publication[] responsePublications = Publication.FromMessages(responseMessages);
                // The response event is raised before the captured exception is rethrown.
                RaiseResponseEvent<PublisherPublishResponseArgs>(
                    OnPublishResponse,
                    new PublisherPublishResponseArgs() { Requests = requestPublications, Responses = responsePublications },
                    responseArgs);
                if (responseArgs.Exception != null) { throw responseArgs.Exception; }
                return responsePublications;
            }
            return null;
        }
        
        #endregion
        
        #region Service
        
        /// <summary>
        /// Invoke a server-side service method.
        /// </summary>
        /// <param name="channel">The name of the service channel to send the service request to.</param>
        /// <param name="dataJson">The custom data to send in JSON format.</param>
        /// <returns>The service response.</returns>
        public Message Service(string channel, string dataJson)
        {
            // The channel is converted to its serviced form before sending. PerformService skips
            // the conversion for channels that are already service channels.
            return Service(new Message(MetaChannels.ConvertChannelToServiced(channel)) { DataJson = dataJson });
        }
        /// <summary>
        /// Invoke a server-side service method.
        /// </summary>
        /// <param name="channel">The name of the service channel to send the service request to.</param>
        /// <param name="dataBytes">The custom data to send in raw bytes format.</param>
        /// <returns>The service response.</returns>
        public Message Service(string channel, byte[] dataBytes)
        {
            return Service(new Message(MetaChannels.ConvertChannelToServiced(channel)) { DataBytes = dataBytes });
        }
        /// <summary>
        /// Invoke a server-side service method.
        /// </summary>
        /// <param name="channel">The name of the service channel to send the service request to.</param>
        /// <param name="dataJson">The custom data to send in JSON format.</param>
        /// <param name="tag">A custom identifier that can be used to match service requests/responses.</param>
        /// <returns>The service response.</returns>
        public Message Service(string channel, string dataJson, string tag)
        {
            return Service(new Message(MetaChannels.ConvertChannelToServiced(channel)) { DataJson = dataJson, Tag = tag });
        }
        /// <summary>
        /// Invoke a server-side service method.
        /// </summary>
        /// <param name="channel">The name of the service channel to send the service request to.</param>
        /// <param name="dataBytes">The custom data to send in raw bytes format.</param>
        /// <param name="tag">A custom identifier that can be used to match service requests/responses.</param>
        /// <returns>The service response.</returns>
        public Message Service(string channel, byte[] dataBytes, string tag)
        {
            return Service(new Message(MetaChannels.ConvertChannelToServiced(channel)) { DataBytes = dataBytes, Tag = tag });
        }
        /// <summary>
        /// Invoke a server-side service method.
        /// </summary>
        /// <param name="message">The service request message to send.  Be sure to set the BayeuxChannel.</param>
        /// <returns>The service response message.</returns>
        public Message Service(Message message)
        {
            // Returns null when an OnServiceRequest handler cancels.
            Message[] responseMessages = ServiceMany(new Message[] { message });
            if (responseMessages == null || responseMessages.Length == 0) { return null; }
            return responseMessages[0];
        }
        /// <summary>
        /// Invoke multiple service messages in a single request.
        /// </summary>
        /// <param name="messages">The service request messages to send.  Be sure to set the BayeuxChannel of each message.</param>
        /// <returns>The service response messages.</returns>
        public Message[] ServiceMany(Message[] messages)
        {
            if (messages == null || messages.Length == 0)
            {
                throw new Exception("messages cannot be null/empty.");
            }
            return PerformService(messages);
        }
        private Message[] PerformService(Message[] requestMessages)
        {
            // Channels are converted in place on the caller's Message objects before the request
            // event is raised. Handlers therefore see serviced channels, and the caller's messages
            // stay converted even if the request is cancelled.
            foreach (Message message in requestMessages)
            {
                if (!MetaChannels.IsServiceChannel(message.BayeuxChannel))
                {
                    message.BayeuxChannel = MetaChannels.ConvertChannelToServiced(message.BayeuxChannel);
                }
            }
            bool cancelled = !RaiseRequestEvent<PublisherServiceRequestArgs>(OnServiceRequest, new PublisherServiceRequestArgs() { Requests = requestMessages });
            if (!cancelled)
            {
                // Service messages go out as given, with no ToMessages or FromMessages step. The
                // raw response messages are returned.
                PublisherResponseArgs responseArgs = Send(requestMessages, RequestUrl);
                Message[] responseMessages = responseArgs.Responses;
                RaiseResponseEvent<PublisherServiceResponseArgs>(
                    OnServiceResponse,
                    new PublisherServiceResponseArgs() { Requests = requestMessages, Responses = responseMessages },
                    responseArgs);
                // This is thrown only after OnServiceResponse has seen the exception.
                if (responseArgs.Exception != null) { throw responseArgs.Exception; }
                return responseMessages;
            }
            return null;
        }
        
        #endregion
        
        #region Send
        
        /// <summary>
        /// Shared path for notify, publish and service calls. Any transport failure, null message
        /// array or empty message array is returned as PublisherResponseArgs.Exception rather than
        /// thrown, so the caller can raise its response event before throwing.
        /// </summary>
        private PublisherResponseArgs Send(Message[] requestMessages, string url)
        {
            // ProcessRequestUrl is called twice on the same input, so originalUrl and url hold the
            // same processed value. Both carry the added "src" and "AspxAutoDetectCookieSupport"
            // query values. originalUrl is passed along as the "frameUrl" dynamic value.
            string originalUrl = ProcessRequestUrl(url);
            url = ProcessRequestUrl(url);
            
            foreach (Message message in requestMessages)
            {
                // A message's DisableBinary is only ever set to true here, never cleared. With the
                // publisher flag off, each message keeps whatever value it already had.
                if (this.DisableBinary)
                {
                    message.DisableBinary = this.DisableBinary;
                }
            }
            MessageRequestArgs requestArgs = new MessageRequestArgs(CreateHeaders())
            {
                Messages = requestMessages,
                OnRequestCreated = InternalOnRequestCreated,
                OnResponseReceived = InternalOnResponseReceived,
                OnHttpRequestCreated = InternalOnHttpRequestCreated,
                OnHttpResponseReceived = InternalOnHttpResponseReceived,
                Sender = this,
                Timeout = RequestTimeout,
                Url = url
            };
            requestArgs.SetDynamicValue("frameUrl", originalUrl);
            
            // A new HTTP transfer is created for every call and shut down right after its single
            // send.
            MessageTransfer requestTransfer = MessageTransferFactory.GetHttpMessageTransfer();
            
            MessageResponseArgs responseArgs = requestTransfer.Send(requestArgs);
            
            // Errors from Shutdown are swallowed so they cannot replace the outcome of the send
            // that has already completed.
            try { requestTransfer.Shutdown(); }
            catch (Exception) { }
            
            // Checks run in order: transport exception, then null messages, then an empty array. A
            // successful result therefore always has at least one response message.
            if (responseArgs.Exception != null)
            {
                return new PublisherResponseArgs() { Exception = responseArgs.Exception };
            }
            else if (responseArgs.Messages == null)
            {
                return new PublisherResponseArgs() { Exception = new Exception(GetInvalidResponseMessage(responseArgs)) };
            }
            else if (responseArgs.Messages.Length == 0)
            {
                return new PublisherResponseArgs() { Exception = new Exception(GetEmptyResponseMessage(responseArgs)) };
            }
            return new PublisherResponseArgs() { Responses = responseArgs.Messages };
        }
        
        #endregion
        
        #region URL Cache
        
        static Dictionary<string, string> RequestUrlCache = new Dictionary<string, string>();
        static object RequestUrlCacheLock = new object();
        
        /// <summary>
        /// A null or empty argument falls back to this publisher's RequestUrl. The cache is only
        /// read or written when ConcurrencyMode is High. In any other mode, the query values are
        /// appended again on every call.
        /// </summary>
        private string ProcessRequestUrl(string requestUrl)
        {
            if (string.IsNullOrEmpty(requestUrl)) { requestUrl = RequestUrl; }
            
            // tryGet stays false outside High mode, so the URL is always rebuilt there.
            bool tryGet = false;
            string processedUrl = null;
            if (this.ConcurrencyMode == ConcurrencyMode.High)
            {
                // The cache is static and shared by all Publisher instances, so every read and
                // write takes RequestUrlCacheLock. Two threads that both miss may each build the
                // URL; the last write wins, and both values are equal for the same key.
                lock (RequestUrlCacheLock)
                {
                    tryGet = RequestUrlCache.TryGetValue(requestUrl, out processedUrl);
                }
            }
            if (!tryGet)
            {
                processedUrl = requestUrl;
                processedUrl = HttpTransfer.AddQueryToUrl(processedUrl, "src", HttpWebRequestTransfer.GetPlatformCode());
                processedUrl = HttpTransfer.AddQueryToUrl(processedUrl, "AspxAutoDetectCookieSupport", "1");
                
                if (this.ConcurrencyMode == ConcurrencyMode.High)
                {
                    lock (RequestUrlCacheLock)
                    {
                        // The cache is keyed by the unprocessed URL and is never trimmed. It grows
                        // by one entry for each distinct request URL seen in High mode.
                        RequestUrlCache[requestUrl] = processedUrl;
                    }
                }
            }
            return processedUrl;
        }
        
        #endregion
        
        #region Event Raiser Functions
        
        /// <summary>
        /// Publisher is set on the args before any handler runs, even when no handler is attached.
        /// </summary>
        private void RaiseEvent<T>(DoubleAction<Publisher, T> eventMethod, T args) where T : BasePublisherEventArgs
        {
            args.Publisher = this;
            if (eventMethod != null) { eventMethod(this, args); }
        }
        private bool RaiseRequestEvent<T>(DoubleAction<Publisher, T> eventMethod, T args) where T : BasePublisherRequestEventArgs
        {
            RaiseEvent<T>(eventMethod, args);
            // Returns true to proceed. A handler that sets Cancel to true stops the request before
            // it is sent.
            return !args.Cancel;
        }
        private void RaiseResponseEvent<T>(DoubleAction<Publisher, T> eventMethod, T args, PublisherResponseArgs responseArgs) where T : BasePublisherResponseEventArgs
        {
            // The exception is copied onto the args before handlers run, so response handlers see
            // failures before the caller's throw.
            args.Exception = responseArgs.Exception;
            RaiseEvent<T>(eventMethod, args);
        }
        
        #endregion
    }
}
