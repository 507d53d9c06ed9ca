using System;

namespace VALMEBEX.IceLink.Stun
{
	/// <summary>
	/// A stale-credentials error.
	/// </summary>
	public class StaleCredentialsError : Error
	{
		/// <summary>
		/// Gets the description.
		/// </summary>
		/// <returns>The description.</returns>
		public override string GetDescription()
		{
			var str = Code.ToString();
			// A missing message falls back to the default text and keeps it for later calls.
			if (Message == null)
			{
				Message = "Server responded with 430 Stale Credentials.";
			}
			return str + " " + Message.Trim();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="StaleCredentialsError"/> class.
		/// </summary>
		public StaleCredentialsError() : this(null) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="StaleCredentialsError"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public StaleCredentialsError(string message) : base(ErrorCode.StunStaleCredentials, message) { }
	}
}
