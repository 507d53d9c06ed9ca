namespace VALMEBEX.IceLink.Stun {
	/// <summary>
	/// A Stun message object that represents a Stun Binding Indication.
	/// </summary>
	/// <remarks>
	/// This object is an implementation of the Binding Indication defined in RFC 5389.
	/// </remarks>
	public class BindingIndication : BindingMessage {

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the BindingIndication class.
		/// </summary>
		public BindingIndication()
			: base(MessageType.Indication, GenerateTransactionId()) { }

		#endregion
	}
}
