using System.Collections.Generic;
namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A collection of <see cref="Connection"/> objects.
    /// </summary>
	public class ConnectionCollection : Collection<Connection, ConnectionCollection>
	{
        #region Variables

        /// <summary>
        /// Keyed by external id. Only connections with a non-null external id appear here, and a
        /// later connection with the same external id overwrites the earlier entry.
        /// </summary>
        private Dictionary<string, Connection> _LookupByExternalId = new Dictionary<string, Connection>();
        /// <summary>
        /// Keyed by the internal Id. This map is the authority used when an external id change has
        /// to be resolved back to a connection.
        /// </summary>
        private Dictionary<string, Connection> _LookupByInternalId = new Dictionary<string, Connection>();
        /// <summary>
        /// Guards both lookup dictionaries together, so the two maps are never seen half updated.
        /// </summary>
        private object _LookupLock = new object();

        #endregion

        #region Lookup Methods

        /// <summary>
        /// Gets the <see cref="Connection"/> with the given internal identifier. If the
        /// connection does not exist, <c>null</c> is returned.
        /// </summary>
        /// <param name="id">The internal identifier of the <see cref="Connection"/> to get.</param>
        /// <returns>The <see cref="Connection"/> with the given internal identifier or <c>null</c> if
        /// the connection does not exist.</returns>
        public Connection GetById(string id)
        {
            Connection connection = null;
            lock (_LookupLock)
            {
                // A null id throws from Dictionary.TryGetValue rather than returning null.
                if (_LookupByInternalId.TryGetValue(id, out connection))
                {
                    return connection;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the <see cref="Connection"/> with the given external identifier. If the
        /// connection does not exist, <c>null</c> is returned.
        /// </summary>
        /// <param name="id">The external identifier of the <see cref="Connection"/> to get.</param>
        /// <returns>The <see cref="Connection"/> with the given external identifier or <c>null</c> if
        /// the connection does not exist.</returns>
        public Connection GetByExternalId(string id)
        {
            Connection connection = null;
            lock (_LookupLock)
            {
                if (_LookupByExternalId.TryGetValue(id, out connection))
                {
                    return connection;
                }
            }
            return null;
        }

        /// <summary>
        /// Tries to get the <see cref="Connection"/> with the given internal identifier.
        /// </summary>
        /// <param name="id">The internal identifier of the <see cref="Connection"/> to get.</param>
        /// <param name="connection">When this method returns, the retrieved connection, if the
        /// given internal identifier exists; otherwise, <c>null</c>.</param>
        /// <returns>
        /// <c>true</c> if the given internal identifier exists; otherwise, <c>false</c>.
        /// </returns>
        public bool TryGetById(string id, out Connection connection)
        {
            lock (_LookupLock)
            {
                return _LookupByInternalId.TryGetValue(id, out connection);
            }
        }

        /// <summary>
        /// Tries to get the <see cref="Connection"/> with the given external identifier.
        /// </summary>
        /// <param name="id">The external identifier of the <see cref="Connection"/> to get.</param>
        /// <param name="connection">When this method returns, the retrieved connection, if the
        /// given external identifier exists; otherwise, <c>null</c>.</param>
        /// <returns>
        /// <c>true</c> if the given external identifier exists; otherwise, <c>false</c>.
        /// </returns>
        public bool TryGetByExternalId(string id, out Connection connection)
        {
            lock (_LookupLock)
            {
                return _LookupByExternalId.TryGetValue(id, out connection);
            }
        }

        #endregion

        #region Collection Overrides

        /// <summary>
        /// Handles a successful add of a value to the collection.
        /// </summary>
        /// <param name="value">The value that was added successfully.</param>
        protected override void AddSuccess(Connection value)
        {
            // The base collection is updated before the lookups, so for a short time a connection
            // can be enumerable but not yet findable by id.
            base.AddSuccess(value);

            lock (_LookupLock)
            {
                // Add connection to lookup by id

                _LookupByInternalId[value.Id] = value;

                // The external id is read once so the null check and the insert see the same
                // value.
                string externalId = value.ExternalId;
                if (externalId != null)
                {
                    _LookupByExternalId[externalId] = value;
                }

                // Unsubscribing first keeps a connection that is added twice from getting two
                // handlers, which would otherwise run the remap twice.
                value.OnExternalIdChange -= ProcessExternalIdChange;
                value.OnExternalIdChange += ProcessExternalIdChange;
            }
        }

        /// <summary>
        /// Handles a successful remove of a value from the collection.
        /// </summary>
        /// <param name="value">The value that was removed successfully.</param>
        protected override void RemoveSuccess(Connection value)
        {
            base.RemoveSuccess(value);

            lock (_LookupLock)
            {
                // Remove connection from lookup by id

                _LookupByInternalId.Remove(value.Id);

                // This must be the current external id. If it changed without the handler running,
                // a stale entry is left in the external map.
                string externalId = value.ExternalId;
                if (externalId != null)
                {
                    // The entry is removed only if it still maps to this connection, so another
                    // connection that has since claimed the same external id keeps its entry.
                    Connection mapped;
                    if (_LookupByExternalId.TryGetValue(externalId, out mapped) && ReferenceEquals(mapped, value))
                    {
                        _LookupByExternalId.Remove(externalId);
                    }
                }

                // Detaching the handler stops a removed connection from editing the lookups later.
                value.OnExternalIdChange -= ProcessExternalIdChange;
            }
        }

        /// <summary>
        /// Creates an array of type <see cref="Connection"/> from a list of type <see cref="Connection"/>.
        /// </summary>
        /// <param name="list">The list to convert.</param>
        /// <returns>The resulting array of type <see cref="Connection"/>.</returns>
        protected override Connection[] ArrayFromList(List<Connection> list)
        {
            return list.ToArray();
        }

        /// <summary>
        /// Creates a collection of type <see cref="ConnectionCollection"/> initialized with the original collection.
        /// </summary>
        /// <returns>The resulting collection of type <see cref="ConnectionCollection"/>.</returns>
        protected override ConnectionCollection CreateCollection()
        {
            return new ConnectionCollection();
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Remaps the external lookup after a connection changes its external id. The new id is
        /// read from the connection, not passed in. If the internal id is unknown, for example
        /// after removal, nothing changes.
        /// </summary>
        private void ProcessExternalIdChange(string internalId, string oldExternalId)
        {
            lock (_LookupLock)
            {
                Connection connection = null;
                if (_LookupByInternalId.TryGetValue(internalId, out connection))
                {
                    string newExternalId = connection.ExternalId;

                    if (oldExternalId != null)
                    {
                        // The old key is dropped before the new one is set, so a change from A to
                        // A still leaves the entry in place.
                        _LookupByExternalId.Remove(oldExternalId);
                    }
                    if (newExternalId != null)
                    {
                        _LookupByExternalId[newExternalId] = connection;
                    }
                }
            }
        }

        #endregion
    }
}
