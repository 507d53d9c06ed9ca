namespace VALMEBEX.WebSync.Chat {
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    using VALMEBEX;

    /// <summary>Represents data about each client connected for a user.</summary>
    public class ChatClient : Serializable {
        private Guid _ClientId;
        private Dictionary<String, Record> _BoundRecords;

        /// <summary>
        /// The constructor assigns the fields directly, so a newly built client does not start out
        /// marked dirty.
        /// </summary>
        public ChatClient(Guid clientId, Dictionary<String, Record> boundRecords) {
            _ClientId = clientId;
            _BoundRecords = boundRecords;
        }

        /// <summary>The client ID.</summary>
        public Guid ClientId {
            get { return _ClientId; }
            // Every assignment marks the object dirty, even when the new value equals the old one.
            set { IsDirty = true; _ClientId = value; }
        }

        /// <summary>The additional information bound with this client.</summary>
        public Dictionary<String, Record> BoundRecords {
            get { return _BoundRecords; }
            // Replacing the dictionary marks the object dirty, but adding to or removing from it
            // in place does not.
            set { IsDirty = true; _BoundRecords = value; }
        }
    }
}
