using System;

namespace VALMEBEX.IceLink.Stun
{
	/// <summary>
	/// A missing-username error.
	/// </summary>
	public class MissingUsernameError : Error
	{
		/// <summary>
		/// Gets the description.
		/// </summary>
		/// <returns>The description.</returns>
		public override string GetDescription()
		{
			// A null message is replaced by the default text and stored, so later calls return the
			// same text.
			var str = Code.ToString();
			if (Message == null)
			{
				Message = "Server responded with 432 Missing Username.";
			}
			return str + " " + Message.Trim();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MissingUsernameError"/> class.
		/// </summary>
		public MissingUsernameError() : this(null) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="MissingUsernameError"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public MissingUsernameError(string message) : base(ErrorCode.StunMissingUsername, message) { }
	}
}
