using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Inputs for building one message: its type and transaction ID.
    /// </summary>
    internal class STUNMessageCreationArgs
    {
        public STUNMessageCreationArgs(STUNMessageType messageType, byte[] transactionId)
        {
            MessageType = messageType;
            TransactionId = transactionId;
        }

        public STUNMessageType MessageType
        {
            get;
            private set;
        }

        public byte[] TransactionId
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Pairs a message method with the delegate that builds that message from its creation args.
    /// </summary>
    internal class STUNMessageRegistration
    {
        public STUNMessageRegistration(byte method, STUNMessageCreationDelegate creationDelegate)
        {
            Method = method;
            CreationDelegate = creationDelegate;
        }

        public byte Method
        {
            get;
            set;
        }

        public STUNMessageCreationDelegate CreationDelegate
        {
            get;
            set;
        }
    }
}
