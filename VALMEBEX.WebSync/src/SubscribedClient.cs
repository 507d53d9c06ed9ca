using System;
using System.Collections.Generic;

namespace VALMEBEX.WebSync
{
    /**
     * Provides the subscribed client.
    **/
    public class SubscribedClient : Serializable
    {
        /**
         * The default constructor.
        **/
        public SubscribedClient()
        {
            // Starts empty rather than null, so lookups on a default instance return null instead
            // of going through the null check.
            BoundRecords = new Dictionary<String, Record>();
        }

        /**
         * Provides a constructor to initialize fields during creation.
         * 
         * clientId - The client id.
         * boundRecords - The bound records within the subscribed client.
        **/
        public SubscribedClient(Guid clientId, Dictionary<String, Record> boundRecords)
        {
            // The dictionary is stored as passed, not copied, so later changes by the caller show
            // up here; a null argument is kept as null.
            ClientId = clientId;
            BoundRecords = boundRecords;
        }

        /**
         * Gets/sets the client id.
        **/
        public Guid ClientId
        {
            get;
            set;
        }

        /**
         * Gets/sets the bound records.
        **/
        public Dictionary<String, Record> BoundRecords
        {
            get;
            set;
        }

        /**
         * Gets the value json content for the bound record associated with the specified key.
         * 
         * key - The key to use to lookup the bound record.
         * 
         * Returns The value json content for the bound record associated with the specified key.
        **/
        public String GetBoundRecordValueJson(String key)
        {
            // BoundRecords can be null through the second constructor or the setter, so a missing
            // dictionary is treated like a missing key.
            if (BoundRecords == null)
            {
                return null;
            }

            Record record = null;
            // A null key makes TryGetValue throw on a Dictionary, so callers must pass a non-null
            // key.
            if (!BoundRecords.TryGetValue(key, out record))
            {
                return null;
            }
            // A key mapped to a null record would throw here; only a missing key returns null.
            return record.ValueJson;
        }

        /**
         * Creates and returns the JSON string for this SubscribedClient instance.
        **/
        public String ToJson()
        {
            // Serialization is handed to the static overload, which delegates to Serializer, so
            // both forms produce the same JSON.
            return ToJson(this);
        }

        /**
         * Creates and returns the JSON string for the specified SubscribedClient instance.
         * 
         * subscribedClient - The subscribed client to serialize.
         * 
         * Returns the JSON string for the specified SubscribedClient instance.
        **/
        public static String ToJson(SubscribedClient subscribedClient)
        {
            return Serializer.SerializeSubscribedClient(subscribedClient);
        }

        /**
         * Creates and returns a SubscribedClient instance from the specified JSON string.
         * 
         * subscribedClientJson - The JSON string.
         * 
         * Returns the SubscribedClient instance from the specified JSON string.
        **/
        public static SubscribedClient FromJson(string subscribedClientJson)
        {
            return Serializer.DeserializeSubscribedClient(subscribedClientJson);
        }

        /**
         * Creates and returns the JSON string for the specified SubscribedClient array.
         * 
         * subscribedClients - The subscribed clients to serialize.
         * 
         * Returns the JSON string for the specified SubscribedClient array.
        **/
        public static String ToJsonMultiple(SubscribedClient[] subscribedClients)
        {
            return Serializer.SerializeSubscribedClientArray(subscribedClients);
        }

        /**
         * Creates and returns an array of SubscribedClient instances from the specified JSON string.
         * 
         * subscribedClientsJson - The JSON string.
         * 
         * Returns the SubscribedClient array instance from the specified JSON string.
        **/
        public static SubscribedClient[] FromJsonMultiple(string subscribedClientsJson)
        {
            return Serializer.DeserializeSubscribedClientArray(subscribedClientsJson);
        }
    }
}
