using System;
using VALMEBEX;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a STUN binding message.
    /// </summary>
    public abstract class STUNBindingMessage : STUNMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="STUNBindingMessage"/> class.
        /// </summary>
        /// <param name="messageType">Type of the message.</param>
        /// <param name="transactionId">The transaction id.</param>
        public STUNBindingMessage(STUNMessageType messageType, byte[] transactionId) : base(messageType, transactionId)
        { }
    }
}
