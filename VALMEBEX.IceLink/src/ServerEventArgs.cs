using System;
using System.IO;
using System.Collections.Concurrent;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Relay server event arguments.
    /// </summary>
    public class ServerEventArgs
    {
        /// <summary>
        /// Only the server and the remote address are fixed at construction. The event type and the
        /// per-operation info objects are filled in afterwards by internal code.
        /// </summary>
        internal ServerEventArgs(Server server, TransportAddress remoteAddress)
        {
            Server = server;
            RemoteAddress = remoteAddress;
        }

        /// <summary>
        /// The relay server event type.
        /// </summary>
        public EventType EventType
        {
            get;
            internal set;
        }

        /// <summary>
        /// The transport protocol type.
        /// </summary>
        public ProtocolType ProtocolType
        {
            get;
            internal set;
        }

        /// <summary>
        /// The relay server.
        /// </summary>
        public Server Server
        {
            get;
            internal set;
        }

        /// <summary>
        /// The remote address.
        /// </summary>
        public TransportAddress RemoteAddress
        {
            get;
            internal set;
        }

        /// <summary>
        /// Allocation information.
        /// </summary>
        public AllocateInfo AllocateInfo
        {
            get;
            internal set;
        }

        /// <summary>
        /// Connection TCP establishment information.
        /// </summary>
        public ConnectInfo ConnectInfo
        {
            get;
            internal set;
        }

        /// <summary>
        /// Connection TCP binding information.
        /// </summary>
        public ConnectionBindInfo ConnectionBindInfo
        {
            get;
            internal set;
        }

        /// <summary>
        /// Create permission information.
        /// </summary>
        public CreatePermissionInfo CreatePermissionInfo
        {
            get;
            internal set;
        }

        /// <summary>
        /// Channel binding information.
        /// </summary>
        public ChannelBindInfo ChannelBindInfo
        {
            get;
            internal set;
        }

        /// <summary>
        /// Refresh information.
        /// </summary>
        public RefreshInfo RefreshInfo
        {
            get;
            internal set;
        }

        /// <summary>
        /// Send information.
        /// </summary>
        public SendInfo SendInfo
        {
            get;
            internal set;
        }

        /// <summary>
        /// Receive information.
        /// </summary>
        public ReceiveInfo ReceiveInfo
        {
            get;
            internal set;
        }

        /// <summary>
        /// This is set only through Cancel, and only for the "Before" event types. Other code reads
        /// it to decide whether to abort.
        /// </summary>
        internal bool Cancelled
        {
            get;
            set;
        }

        internal string CancelledError
        {
            get;
            set;
        }

        /// <summary>
        /// Cancels the operation.
        /// </summary>
        /// <param name="error">The error.</param>
        public void Cancel(string error)
        {
            // Cancelling is honoured only before binding, allocate, create permission, refresh or
            // send. For any other event type the call is silently ignored and Cancelled stays
            // false.
            if (EventType == EventType.BeforeBinding || EventType == EventType.BeforeAllocate
                || EventType == EventType.BeforeCreatePermission || EventType == EventType.BeforeRefresh
                || EventType == EventType.BeforeSend)
            {
                Cancelled = true;
                // The error string is stored as given, including null.
                CancelledError = error;
            }
        }
    }
}
