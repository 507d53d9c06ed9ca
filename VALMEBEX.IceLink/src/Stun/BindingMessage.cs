namespace VALMEBEX.IceLink.Stun
{
	/// <summary>
	/// A base class used to build Binding messages.
	/// </summary>
	public abstract class BindingMessage : Message
	{
		/// <summary>
		/// The method. In this case, it always equals the
		/// constant Message.BindingMethod.
		/// </summary>
		public override int Method
		{
			get
			{
				// Does not depend on the message type given to the constructor, so every Binding
				// message reports the same method code.
				return BindingMethod;
			}
		}

		/// <summary>
		/// Creates a Binding message.
		/// </summary>
		/// <param name="messageType">The message type.</param>
		/// <param name="transactionId">The transaction ID.</param>
		public BindingMessage(MessageType messageType, DataBuffer transactionId)
		    : base(messageType, transactionId)
		{
		}
	}
}
