/*
 * Defines two small holders for building STUN attributes. A registration pairs an attribute's type
 * bytes with the delegate that creates it, and the creation args hand that delegate the
 * attribute's value bytes along with the message context.
 */
using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Gives a creation delegate the transaction ID and the full message bytes besides the value,
    /// since some attributes, such as XOR-encoded addresses, cannot be decoded from their value
    /// alone.
    /// </summary>
    internal class STUNAttributeCreationArgs
    {
        public STUNAttributeCreationArgs(
            Byte[] valueBytes,
            Byte[] transactionId,
            Byte[] messageBytes)
        {
            ValueBytes = valueBytes;
            TransactionId = transactionId;
            MessageBytes = messageBytes;
        }

        public Byte[] ValueBytes
        {
            get;
            private set;
        }

        public Byte[] TransactionId
        {
            get;
            private set;
        }

        public Byte[] MessageBytes
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Unlike the creation args, both properties have public setters, so a registration can be
    /// changed after it is made.
    /// </summary>
    internal class STUNAttributeRegistration
    {
        public STUNAttributeRegistration(
            Byte[] typeBytes,
            STUNAttributeCreationDelegate creationDelegate)
        {
            TypeBytes = typeBytes;
            CreationDelegate = creationDelegate;
        }

        public Byte[] TypeBytes
        {
            get;
            set;
        }

        public STUNAttributeCreationDelegate CreationDelegate
        {
            get;
            set;
        }
    }
}
