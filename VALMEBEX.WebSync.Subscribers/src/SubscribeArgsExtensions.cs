/*
 * Lets a subscriber register callbacks that fire when other clients join or leave its channels,
 * using a parallel meta channel under /fm/subscribers for each channel. Static Client event
 * handlers add the meta channels to subscribe and unsubscribe requests and strip them back out of
 * successful responses. After a successful subscribe, the callbacks and dynamic properties are
 * stored on the client under per-channel keys, and the meta channel's messages are routed to
 * Client_OnReceive. That method decodes each SubscriberChange and invokes the matching stored
 * callback, and unsubscribing removes those per-channel entries again.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using VALMEBEX.WebSync.Subscribers;

namespace VALMEBEX.WebSync.Subscribers
{
    public static class SubscribeArgsExtensions
    {
        #region Public Methods

        /// <summary>
        /// Property names under which the callbacks sit on the SubscribeArgs until the subscribe
        /// ends; Client_OnSubscribeEnd then copies them onto the client under per-channel keys.
        /// </summary>
        private static string OnClientSubscribePropertyName = "fm.subscribers.onClientSubscribe";
        private static string OnClientUnsubscribePropertyName = "fm.subscribers.onClientUnsubscribe";

        /// <summary>
        /// Sets a callback to fire whenever a client subscribes to the channels of these <see cref="SubscribeArgs"/>.
        /// </summary>
        public static SubscribeArgs SetOnClientSubscribe(this SubscribeArgs args, SingleAction<ClientSubscribeArgs> onClientSubscribe)
        {
            args.SetDynamicValue(OnClientSubscribePropertyName, onClientSubscribe);
            // Returning args lets the setters be chained on one SubscribeArgs.
            return args;
        }

        /// <summary>
        /// Gets the callback to fire whenever a client subscribes to the channels of these <see cref="SubscribeArgs"/>.
        /// </summary>
        public static SingleAction<ClientSubscribeArgs> GetOnClientSubscribe(this SubscribeArgs args)
        {
            // The handlers below treat a null result as no callback set.
            return (SingleAction<ClientSubscribeArgs>)args.GetDynamicValue(OnClientSubscribePropertyName);
        }

        /// <summary>
        /// Sets a callback to fire whenever a client unsubscribes from the channels of these <see cref="SubscribeArgs"/>.
        /// </summary>
        public static SubscribeArgs SetOnClientUnsubscribe(this SubscribeArgs args, SingleAction<ClientUnsubscribeArgs> onClientUnsubscribe)
        {
            args.SetDynamicValue(OnClientUnsubscribePropertyName, onClientUnsubscribe);
            return args;
        }

        /// <summary>
        /// Gets the callback to fire whenever a client unsubscribes from the channels of these <see cref="SubscribeArgs"/>.
        /// </summary>
        public static SingleAction<ClientUnsubscribeArgs> GetOnClientUnsubscribe(this SubscribeArgs args)
        {
            return (SingleAction<ClientUnsubscribeArgs>)args.GetDynamicValue(OnClientUnsubscribePropertyName);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Runs before the first use of any member of this class, such as SetOnClientSubscribe, so
        /// the hooks are attached before a subscribe built with these extensions is sent. The hooks
        /// are static, so they see every Client and every subscribe or unsubscribe, whether or not
        /// callbacks were set.
        /// </summary>
        static SubscribeArgsExtensions()
        {
            Client.OnSubscribeRequest += Client_OnSubscribeRequest;
            Client.OnSubscribeResponse += Client_OnSubscribeResponse;
            Client.OnSubscribeEnd += Client_OnSubscribeEnd;
            Client.OnUnsubscribeRequest += Client_OnUnsubscribeRequest;
            Client.OnUnsubscribeResponse += Client_OnUnsubscribeResponse;
        }

        private static void Client_OnSubscribeRequest(Client client, ClientSubscribeRequestArgs args)
        {
            SingleAction<ClientSubscribeArgs> onClientSubscribe = args.MethodArgs.GetOnClientSubscribe();
            SingleAction<ClientUnsubscribeArgs> onClientUnsubscribe = args.MethodArgs.GetOnClientUnsubscribe();

            // If either event is set on the subscribe request then automatically subscribe to matching meta-event channels.
            if (onClientSubscribe != null || onClientUnsubscribe != null)
            {
                // Each channel is followed by its meta channel, e.g. ["/chat"] becomes ["/chat",
                // "/fm/subscribers/chat"], so changes for /chat also arrive on the meta channel.
                List<string> channels = new List<string>();
                foreach (string channel in args.MethodArgs.Channels)
                {
                    channels.Add(channel);
                    channels.Add(Base.SubscribersChannelPrefix + channel);
                }
                // Replaces the channel list on the caller's own SubscribeArgs.
                args.MethodArgs.Channels = channels.ToArray();
            }
        }

        private static void Client_OnSubscribeResponse(Client client, ClientSubscribeResponseArgs args)
        {
            // On failure the channel lists stay as sent, meta channels included.
            if (args.Exception != null)
            {
                return;
            }

            // Drops meta channels (those beginning "/fm/subscribers/") from both the method args
            // and the response, so callers see only the channels they asked for. This applies to
            // every successful subscribe, not only ones that carried callbacks.
            List<string> successfulChannels = new List<string>();
            foreach (string responseChannel in args.Response.Channels)
            {
                if (!responseChannel.StartsWith(Base.SubscribersChannelPrefix + "/"))
                {
                    successfulChannels.Add(responseChannel);
                }
            }
            args.MethodArgs.Channels = successfulChannels.ToArray();
            args.Response.Channels = successfulChannels.ToArray();
        }

        private static void Client_OnSubscribeEnd(Client client, ClientSubscribeEndArgs args)
        {
            if (args.Exception != null)
            {
                return;
            }

            SingleAction<ClientSubscribeArgs> onClientSubscribe = args.MethodArgs.GetOnClientSubscribe();
            SingleAction<ClientUnsubscribeArgs> onClientUnsubscribe = args.MethodArgs.GetOnClientUnsubscribe();
            if (onClientSubscribe != null || onClientUnsubscribe != null)
            {
                // Each user channel maps to its meta channel, e.g. /chat becomes
                // /fm/subscribers/chat, and that name is the key suffix tying the stored values to
                // this subscription. A later subscribe to the same channel overwrites them. Both
                // callbacks are stored even when one is null.
                foreach (string responseChannel in args.Response.Channels)
                {
                    string channel = Base.SubscribersChannelPrefix + responseChannel;
                    client.SetDynamicValue(GetOnClientSubscribeKey(channel), onClientSubscribe);
                    client.SetDynamicValue(GetOnClientUnsubscribeKey(channel), onClientUnsubscribe);
                    // Keeps the original SubscribeArgs' dynamic properties so the callbacks
                    // receive the same DynamicProperties.
                    client.SetDynamicValue(GetDynamicPropertiesKey(channel), args.MethodArgs.DynamicProperties);
                    // Messages on the meta channel go to Client_OnReceive rather than a normal
                    // receive callback.
                    args.Client.SetCustomOnReceive(channel, Client_OnReceive);
                }
            }
        }

        /// <summary>
        /// The key is the property name followed by the meta channel, e.g.
        /// "fm.subscribers.onClientSubscribe/fm/subscribers/chat".
        /// </summary>
        private static string GetOnClientSubscribeKey(string subscribersChannel)
        {
            return "fm.subscribers.onClientSubscribe" + subscribersChannel;
        }

        private static string GetOnClientUnsubscribeKey(string subscribersChannel)
        {
            return "fm.subscribers.onClientUnsubscribe" + subscribersChannel;
        }

        private static string GetDynamicPropertiesKey(string subscribersChannel)
        {
            return "fm.subscribers.dynamicProperties" + subscribersChannel;
        }

        private static void Client_OnReceive(SubscribeReceiveArgs e)
        {
            // The payload is SubscriberChange JSON with "client" and "type" members.
            SubscriberChange subscriberChange = Serializer.DeserializeSubscriberChange(e.DataJson);
            // Changes about this client itself are ignored, so a subscriber is not notified of its
            // own subscribe or unsubscribe.
            if (subscriberChange.Client.ClientId != e.Client.ClientId)
            {
                Dictionary<string, object> dynamicProperties = e.Client.GetDynamicValue(GetDynamicPropertiesKey(e.Channel)) as Dictionary<string, object>;
                // Any type other than Subscribe takes the unsubscribe branch.
                if (subscriberChange.Type == SubscriberChangeType.Subscribe)
                {
                    SingleAction<ClientSubscribeArgs> onClientSubscribe = e.Client.GetDynamicValue(GetOnClientSubscribeKey(e.Channel)) as SingleAction<ClientSubscribeArgs>;
                    if (onClientSubscribe != null)
                    {
                        // Strips the 15-character prefix to report the user channel, e.g.
                        // /fm/subscribers/chat becomes /chat. Timestamp, Client and extensions
                        // come from the received message, and DynamicProperties come from the
                        // stored subscription.
                        ClientSubscribeArgs args = new ClientSubscribeArgs(e.Channel.Substring(Base.SubscribersChannelPrefix.Length), subscriberChange.Client) { Timestamp = e.Timestamp, Client = e.Client, DynamicProperties = dynamicProperties };
                        args.CopyExtensions(e);
                        try
                        {
                            onClientSubscribe(args);
                        }
                        catch (System.Exception ex)
                        {
                            // An exception from the callback is first offered to the client's
                            // unhandled-exception handling. It is passed to
                            // AsyncException.AsyncThrow, with a label naming its source, only when
                            // that handling returns false.
                            if (!e.Client.RaiseUnhandledException(ex))
                            {
                                AsyncException.AsyncThrow(ex, "Client -> Subscribe -> OnClientSubscribe");
                            }
                        }
                    }
                }
                else // SubscriberChangeType.Unsubscribe
                {
                    SingleAction<ClientUnsubscribeArgs> onClientUnsubscribe = e.Client.GetDynamicValue(GetOnClientUnsubscribeKey(e.Channel)) as SingleAction<ClientUnsubscribeArgs>;
                    if (onClientUnsubscribe != null)
                    {
                        ClientUnsubscribeArgs args = new ClientUnsubscribeArgs(e.Channel.Substring(Base.SubscribersChannelPrefix.Length), subscriberChange.Client) { Timestamp = e.Timestamp, Client = e.Client, DynamicProperties = dynamicProperties };
                        args.CopyExtensions(e);
                        try
                        {
                            onClientUnsubscribe(args);
                        }
                        catch (System.Exception ex)
                        {
                            if (!e.Client.RaiseUnhandledException(ex))
                            {
                                AsyncException.AsyncThrow(ex, "Client -> Subscribe -> OnClientUnsubscribe");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the subscribe side, this adds the meta channel for every channel with or without
        /// callbacks, e.g. ["/chat"] becomes ["/chat", "/fm/subscribers/chat"].
        /// </summary>
        private static void Client_OnUnsubscribeRequest(Client client, ClientUnsubscribeRequestArgs e)
        {
            List<string> channels = new List<string>();
            foreach (string channel in e.MethodArgs.Channels)
            {
                channels.Add(channel);
                channels.Add(Base.SubscribersChannelPrefix + channel);
            }
            e.MethodArgs.Channels = channels.ToArray();
        }

        private static void Client_OnUnsubscribeResponse(Client client, ClientUnsubscribeResponseArgs e)
        {
            // On failure the stored callbacks and custom receive stay in place.
            if (e.Exception != null)
            {
                return;
            }

            // Remove any references to the custom receive method.
            foreach (string channel in e.Response.Channels)
            {
                // Clears the receive routing and the three per-channel values set in
                // Client_OnSubscribeEnd, using the meta channel as the key suffix as that method
                // did.
                if (channel.StartsWith(Base.SubscribersChannelPrefix))
                {
                    e.Client.UnsetCustomOnReceive(channel);
                    e.Client.UnsetDynamicValue(GetOnClientSubscribeKey(channel));
                    e.Client.UnsetDynamicValue(GetOnClientUnsubscribeKey(channel));
                    e.Client.UnsetDynamicValue(GetDynamicPropertiesKey(channel));
                }
            }

            // Must come after the cleanup loop, which needs the meta channels still present in the
            // response; this loop then hides them from the caller as Client_OnSubscribeResponse
            // does.
            List<string> successfulChannels = new List<string>();
            foreach (string responseChannel in e.Response.Channels)
            {
                if (!responseChannel.StartsWith(Base.SubscribersChannelPrefix + "/"))
                {
                    successfulChannels.Add(responseChannel);
                }
            }
            e.MethodArgs.Channels = successfulChannels.ToArray();
            e.Response.Channels = successfulChannels.ToArray();
        }

        #endregion
    }
}
