namespace VALMEBEX.WebSync.Chat {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Serialization;

    using VALMEBEX;

    /// <summary>Represents data about each user connected to a channel.</summary>
    public class ChatUser : Serializable {
        private string _UserId;
        private string _UserNickname;
        private Guid? _ClientId;
        private Dictionary<String, Record> _BoundRecords;
        private ChatClient[] _Clients;

        public ChatUser(string userId, string userNickname, Guid? clientId, Dictionary<String, Record> boundRecords) {
            // Unlike the client ID and records, the ID and nickname go through their setters, so a
            // new user always starts out marked dirty.
            this.UserId = userId;
            this.UserNickname = userNickname;
            this._ClientId = clientId;
            this._BoundRecords = boundRecords;
        }

        /// <summary>The user ID.</summary>
        public string UserId {
            get { return _UserId; }
            set { IsDirty = true; _UserId = value; }
        }

        /// <summary>The user nickname.</summary>
        public string UserNickname {
            get { return _UserNickname; }
            set { IsDirty = true; _UserNickname = value; }
        }

        /// <summary>The client ID as supplied by client hosting the user.</summary>
        public Guid? ClientId {
            get { return _ClientId; }
            set { IsDirty = true; _ClientId = value; }
        }

        /// <summary>The additional information bound with this user.</summary>
        public Dictionary<String, Record> BoundRecords {
            get { return _BoundRecords; }
            set { IsDirty = true; _BoundRecords = value; }
        }

        /// <summary>Gets the array of clients connected and authenticated from the current client.</summary>
        public ChatClient[] Clients {
            get { return _Clients; }
            set { IsDirty = true; _Clients = value; }
        }

        /// <summary>
        /// Each key in the set is parsed as a client ID and mapped to that client's records; the
        /// key order decides the order of the array.
        /// </summary>
        internal void LoadClientSet(Dictionary<string, Dictionary<String, VALMEBEX.WebSync.Record>> clientSet) {
            var clients = new List<ChatClient>();

            foreach (var clientId in clientSet.Keys) {
                // The records dictionary is passed to the client as it is, so the client and the
                // set share the same instance.
                clients.Add(new ChatClient(ParseAssistant.ParseGuidValue(clientId), clientSet[clientId]));
            }

            // The array is replaced as a whole and never merged, so an empty set leaves Clients as
            // an empty array, not null.
            this.Clients = clients.ToArray();
        }
    }
}
