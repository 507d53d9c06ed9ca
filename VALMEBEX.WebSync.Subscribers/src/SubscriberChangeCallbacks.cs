using System.Collections.Generic;

namespace VALMEBEX.WebSync.Subscribers
{
    /// <summary>
    /// Manages the callbacks for a client.
    /// </summary>
    internal class SubscriberChangeCallbacks
    {
        #region Construction

        /// <summary>
        /// Creates an instance of the SubscriberChangeCallbacks class.
        /// </summary>
        /// <param name="onClientSubscribe">The action to invoke whenever a client subscribes.</param>
        /// <param name="onClientUnsubscribe">The action to invoke whenever a client unsubscribes.</param>
        /// <param name="dynamicProperties">The dynamic properties from the originating subscriber.</param>
        public SubscriberChangeCallbacks(SingleAction<ClientSubscribeArgs> onClientSubscribe, SingleAction<ClientUnsubscribeArgs> onClientUnsubscribe, Dictionary<string, object> dynamicProperties)
        {
            // Either handler may be null; the matching notices are then ignored.
            OnClientSubscribe = onClientSubscribe;
            OnClientUnsubscribe = onClientUnsubscribe;
            DynamicProperties = dynamicProperties;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the action to invoke whenever a client subscribes.
        /// </summary>
        private SingleAction<ClientSubscribeArgs> OnClientSubscribe { get; set; }

        /// <summary>
        /// Gets the action to invoke whenever a client unsubscribes.
        /// </summary>
        private SingleAction<ClientUnsubscribeArgs> OnClientUnsubscribe { get; set; }

        /// <summary>
        /// Gets the dynamic properties from the originating subscriber.
        /// </summary>
        private Dictionary<string, object> DynamicProperties { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Receives an SubscribeReceiveArgs.
        /// </summary>
        /// <param name="receiveArgs">The SubscribeReceiveArgs to receive.</param>
        public void OnReceive(SubscribeReceiveArgs receiveArgs)
        {
            SubscriberChange change = Serializer.DeserializeSubscriberChange(receiveArgs.DataJson);
            // Notices about the receiving client's own subscribe or unsubscribe are dropped, so
            // handlers only ever see other clients joining or leaving.
            if (change.Client.ClientId != receiveArgs.Client.ClientId)
            {
                // Any change type other than Subscribe is handled as an unsubscribe.
                if (change.Type == SubscriberChangeType.Subscribe)
                {
                    // The handler is read into a local once, so the null check and the call use
                    // the same delegate.
                    SingleAction<ClientSubscribeArgs> onClientSubscribe = OnClientSubscribe;
                    if (onClientSubscribe != null)
                    {
                        // The channel name is whatever follows the "/fm/subscribers" prefix, e.g.
                        // "/fm/subscribers/chat" gives "/chat". The code assumes
                        // receiveArgs.Channel starts with that prefix; a shorter channel throws on
                        // Substring.
                        ClientSubscribeArgs clientSubscribeArgs = new ClientSubscribeArgs(receiveArgs.Channel.Substring("/fm/subscribers".Length), change.Client) { Timestamp = receiveArgs.Timestamp, Client = receiveArgs.Client, DynamicProperties = DynamicProperties };
                        clientSubscribeArgs.CopyExtensions(receiveArgs);

                        try
                        {
                            onClientSubscribe(clientSubscribeArgs);
                        }
                        catch (System.Exception ex)
                        {
                            // A handler error goes to the client's error handling first. It is
                            // rethrown in the background only when RaiseUnhandledException returns
                            // false, so a failing handler never breaks the receive path.
                            if (receiveArgs.Client.RaiseUnhandledException(ex) == false)
                            {
                                AsyncException.AsyncThrow(ex, "Client -> Subscribe -> OnClientSubscribe");
                            }
                        }
                    }
                }
                else
                {
                    SingleAction<ClientUnsubscribeArgs> onClientUnsubscribe = OnClientUnsubscribe;
                    if (onClientUnsubscribe != null)
                    {
                        // Each notice gets its own args object, but DynamicProperties is the same
                        // dictionary instance each time, so handlers that change it affect later
                        // notices.
                        ClientUnsubscribeArgs clientUnsubscribeArgs = new ClientUnsubscribeArgs(receiveArgs.Channel.Substring("/fm/subscribers".Length), change.Client) { Timestamp = receiveArgs.Timestamp, Client = receiveArgs.Client, DynamicProperties = DynamicProperties };
                        clientUnsubscribeArgs.CopyExtensions(receiveArgs);

                        try
                        {
                            onClientUnsubscribe(clientUnsubscribeArgs);
                        }
                        catch (System.Exception ex)
                        {
                            if (receiveArgs.Client.RaiseUnhandledException(ex) == false)
                            {
                                AsyncException.AsyncThrow(ex, "Client -> Subscribe -> OnClientUnsubscribe");
                            }
                        }
                    }
                }
            }
        }

        #endregion
    }
}
