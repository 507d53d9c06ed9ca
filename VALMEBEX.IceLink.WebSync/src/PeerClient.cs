using System.Collections.Generic;

using VALMEBEX.WebSync;

namespace VALMEBEX.IceLink.WebSync
{
    /// <summary>
    /// Identifies a remote participant by its WebSync instance id, the same id used to link and
    /// address signalling, together with the records it bound.
    /// </summary>
    public class PeerClient
    {
        /// <summary>
        /// Gets/sets the instance id of the peer client.
        /// </summary>
        public string InstanceId { get; set; }

        /// <summary>
        /// Gets/sets the bound records of the peer client.
        /// </summary>
        public Dictionary<string, Record> BoundRecords { get; set; }

        /// <summary>
        /// Create a new PeerClient with the specified instance and bound records.
        /// </summary>
        /// <param name="instanceId">The instance id.</param>
        /// <param name="boundRecords">The bound records.</param>
        public PeerClient(string instanceId, Dictionary<string, Record> boundRecords)
        {
            // Values are stored as given; null records are accepted.
            InstanceId = instanceId;
            BoundRecords = boundRecords;
        }
    }
}
