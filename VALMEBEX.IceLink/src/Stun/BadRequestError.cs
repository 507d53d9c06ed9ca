using System;

namespace VALMEBEX.IceLink.Stun {
	/// <summary>
	/// Object that is thrown from Stun messages and represents a 400-level error given
	/// by a server in response to a Stun request.
	/// </summary>
	/// <remarks>
	/// This object is an implementation of the error code 400 Bad Request defined in RFC 5389.
	/// </remarks>
	public class BadRequestError : Error {

		#region Methods

		/// <summary>
		/// Gets the description.
		/// </summary>
		/// <returns></returns>
		public override string GetDescription() {
			// If Message is null, the default text is stored on the object, so later calls reuse
			// it. The result reads as the code, the trimmed message, then a fixed closing
			// sentence.
			string code = Code.ToString();
			if (Message == null) {
				Message = "Server responded with 400 Bad Request.";
			}
			// Trim is applied only to Message, and it requires Message to be non-null, which the
			// check above guarantees.
			return (code + " " + Message.Trim() + " Stun request was malformed.");
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the BadRequestError class.
		/// </summary>
		public BadRequestError()
			: this(null) { }
		/// <summary>
		/// Initializes a new instance of the BadRequestError class.
		/// </summary>
		public BadRequestError(string message)
			: base(ErrorCode.StunBadRequest, message) { }

		#endregion
    }
}
