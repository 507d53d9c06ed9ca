using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// A client that sends notifications, identified by id and carrying the records it has bound.
    /// </summary>
    public class NotifyingClient : Serializable
    {
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public NotifyingClient()
        {
            // Starts with an empty dictionary so lookups work without a null check on a fresh
            // instance.
            BoundRecords = new Dictionary<string, Record>();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public NotifyingClient(Guid? clientId, Dictionary<string, Record> boundRecords)
        {
            ClientId = clientId;
            // Unlike the default constructor, this may leave BoundRecords null, which
            // GetBoundRecordValueJson tolerates.
            BoundRecords = boundRecords;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The client ID.
        /// </summary>
        public Guid? ClientId { get; set; }

        /// <summary>
        /// The records bound for this client.
        /// </summary>
        public Dictionary<string, Record> BoundRecords { get; set; }

        #endregion

        #region Get Methods

        /// <summary>
        /// Gets the bound record ValueJson by its key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>The ValueJson.</returns>
        public string GetBoundRecordValueJson(string key)
        {
            // Returns null both when there are no bound records and when the key is absent, so
            // callers cannot tell the two apart.
            if (BoundRecords == null)
            {
                return null;
            }

            Record record = null;

            if (!BoundRecords.TryGetValue(key, out record))
            {
                return null;
            }

            return record.ValueJson;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Serializes to a string.
        /// </summary>
        /// <returns>The serialized string.</returns>
        public string ToJson()
        {
            return ToJson(this);
        }

        /// <summary>
        /// Serializes a <see cref="NotifyingClient"/> object instance to a JSON string.
        /// </summary>
        /// <param name="notifyingClient">The <see cref="NotifyingClient"/> object instance.</param>
        /// <returns>
        /// The JSON string.
        /// </returns>
        public static string ToJson(NotifyingClient notifyingClient)
        {
            return Serializer.SerializeNotifyingClient(notifyingClient);
        }

        /// <summary>
        /// Deserializes a <see cref="NotifyingClient" /> object instance from a JSON string.
        /// </summary>
        /// <param name="notifyingClientJson">The JSON string.</param>
        /// <returns>
        /// The <see cref="NotifyingClient"/> object instance.
        /// </returns>
        public static NotifyingClient FromJson(string notifyingClientJson)
        {
            return Serializer.DeserializeNotifyingClient(notifyingClientJson);
        }

        #endregion
    }
}
