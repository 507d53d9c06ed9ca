using System;

namespace VALMEBEX.IceLink.Stun
{
	/// <summary>
	/// A server error.
	/// </summary>
	public class ServerError : Error
	{
		/// <summary>
		/// Gets the description.
		/// </summary>
		/// <returns>The description.</returns>
		public override string GetDescription()
		{
			var str = Code.ToString();
			// A null message gets the default text, which is stored on the instance so later calls
			// return the same text.
			if (Message == null)
			{
				Message = "Server responded with 500 Server Error.";
			}
			return str + " " + Message.Trim();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ServerError"/> class.
		/// </summary>
		public ServerError() : this(null) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="ServerError"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public ServerError(string message) : base(ErrorCode.StunServerError, message) { }
	}
}
