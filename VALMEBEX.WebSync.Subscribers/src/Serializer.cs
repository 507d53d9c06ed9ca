using System;

namespace VALMEBEX.WebSync.Subscribers
{
    #region Serializer Class

    /// <summary>
    /// Represents a serializer for this WebSync extension.
    /// </summary>
    class Serializer
    {
        #region Public Methods

        /// <summary>
        /// Serializes the given list of subscribed clients into a JSON string.
        /// </summary>
        public static string SerializeSubscribedClients(System.Collections.Generic.Dictionary<string, SubscribedClient[]> subscribedClients)
        {
            return VALMEBEX.Serializer.SerializeObject<System.Collections.Generic.Dictionary<string, SubscribedClient[]>>(subscribedClients,
                SerializeSubscribedClientsCallback);
        }

        /// <summary>
        /// A callback implementation of <c>VALMEBEX.Serializer.SerializeObject&lt;T&gt;</c> for the subscribed clients dictionary.
        /// </summary>
        internal static void SerializeSubscribedClientsCallback(System.Collections.Generic.Dictionary<string, SubscribedClient[]> subscribedClients, System.Collections.Generic.Dictionary<string, string> jsonObject) 
        {
            foreach (string responseChannel in subscribedClients.Keys)
            {
                // Each channel key becomes a JSON property whose value is that channel's client
                // array, so duplicate keys cannot occur.
                jsonObject[responseChannel] = SubscribedClient.ToJsonMultiple(subscribedClients[responseChannel]);
            }
        }

        /// <summary>
        /// Deserializes the given list of subscribed clients JSON into a subscribed clients dictionary.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, SubscribedClient[]> DeserializeSubscribedClients(string subscribedClientsJson)
        {
            return VALMEBEX.Serializer.DeserializeObject<System.Collections.Generic.Dictionary<string, SubscribedClient[]>>(subscribedClientsJson,
                CreateSubscribedClients, DeserializeSubscribedClientsCallback);
        }

        /// <summary>
        /// A callback implementation of <c>VALMEBEX.Serializer.DeserializeObject&lt;T&gt;</c> for the subscribed clients dictionary.
        /// </summary>
        internal static void DeserializeSubscribedClientsCallback(System.Collections.Generic.Dictionary<string, SubscribedClient[]> subscribedClients, string name, string valueJson)
        {
            // Called once per JSON property; a repeated property name overwrites the earlier
            // entry.
            subscribedClients[name] = SubscribedClient.FromJsonMultiple(valueJson);
        }

        /// <summary>
        /// A creation callback for <c>VALMEBEX.Serializer.DeserializeObject&lt;T&gt;</c> for the subscribed clients dictionary.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<string, SubscribedClient[]> CreateSubscribedClients()
        {
            // The deserializer fills this empty dictionary through the callback above, one
            // property at a time.
            return new System.Collections.Generic.Dictionary<string, SubscribedClient[]>();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Serializes the subscriber change object into a JSON string.
        /// </summary>
        public static string SerializeSubscriberChange(SubscriberChange subscriberChange)
        {
            return VALMEBEX.Serializer.SerializeObjectFast<SubscriberChange>(subscriberChange,
                SerializeSubscriberChangeCallback);
        }

        /// <summary>
        /// The serializer callback for the subscriber change type.
        /// </summary>
        internal static void SerializeSubscriberChangeCallback(SubscriberChange subscriberChange, System.Collections.Generic.Dictionary<string, string> jsonObject)
        {
            // "client" is omitted entirely when null, so a round trip leaves Client null rather
            // than an empty object.
            if (subscriberChange.Client != null)
            {
                jsonObject["client"] = SubscribedClient.ToJson(subscriberChange.Client);
            }
            jsonObject["type"] = SerializeSubscriberChangeType(subscriberChange.Type);
        }

        /// <summary>
        /// Deserializes the subscriber change object from the given JSON string.
        /// </summary>
        public static SubscriberChange DeserializeSubscriberChange(string subscriberChangeJson)
        {
            return VALMEBEX.Serializer.DeserializeObjectFast<SubscriberChange>(subscriberChangeJson,
                CreateSubscriberChange, DeserializeSubscriberChangeCallback);
        }

        /// <summary>
        /// The deserializer callback for the subscriber change type.
        /// </summary>
        internal static void DeserializeSubscriberChangeCallback(SubscriberChange subscriberChange, string name, string valueJson)
        {
            // Unknown property names are ignored, so extra fields in the JSON do not cause a
            // failure.
            switch (name)
            {
                case "client":
                    subscriberChange.Client = SubscribedClient.FromJson(valueJson);
                    break;
                case "type":
                    subscriberChange.Type = DeserializeSubscriberChangeType(valueJson);
                    break;
            }
        }

        /// <summary>
        /// The callback for creating the SubscriberChange object.
        /// </summary>
        internal static SubscriberChange CreateSubscriberChange()
        {
            return new SubscriberChange();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Serializes the subscriber change type value into a JSON string.
        /// </summary>
        public static string SerializeSubscriberChangeType(SubscriberChangeType subscriberChangeType)
        {
            // The wire format uses lower-case names, not the enum's numeric values 1 and 2.
            string subscriberChangeTypeString;
            switch (subscriberChangeType)
            {
                case SubscriberChangeType.Subscribe:
                    subscriberChangeTypeString = "subscribe";
                    break;
                case SubscriberChangeType.Unsubscribe:
                    subscriberChangeTypeString = "unsubscribe";
                    break;
                default:
                    // Any value outside Subscribe and Unsubscribe cannot be written; serialization
                    // throws instead of emitting a guess.
                    throw new Exception("Unknown subscriber change type.");
            }
            return VALMEBEX.Serializer.SerializeString(subscriberChangeTypeString);
        }

        /// <summary>
        /// Deserializes the given subscriber change type JSON into a subscriber change type.
        /// </summary>
        public static SubscriberChangeType DeserializeSubscriberChangeType(string subscriberChangeTypeJson)
        {
            switch (VALMEBEX.Serializer.DeserializeString(subscriberChangeTypeJson))
            {
                case "subscribe":
                    return SubscriberChangeType.Subscribe;
                case "unsubscribe":
                    return SubscriberChangeType.Unsubscribe;
            }
            // Matching is exact and case-sensitive; "Subscribe" or an empty string throws here.
            throw new Exception("Unknown subscriber change type.");
        }

        #endregion
    }

    #endregion
}
