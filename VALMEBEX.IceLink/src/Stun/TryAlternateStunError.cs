namespace VALMEBEX.IceLink.Stun
{
	/// <summary>
	/// A try-alternate error.
	/// </summary>
	public class TryAlternateStunError : Error
	{
		/// <summary>
		/// Gets the alternate server.
		/// </summary>
		/// <value>The alternate server.</value>
		public AlternateServerAttribute AlternateServer { get; private set; }

		/// <summary>
		/// Internal, so only this assembly creates it. The alternate server may be null.
		/// </summary>
		internal TryAlternateStunError(string message, AlternateServerAttribute alternateServer) : base(ErrorCode.StunTryAlternate, message)
		{
			AlternateServer = alternateServer;
		}

		/// <summary>
		/// Gets the description.
		/// </summary>
		/// <returns>The description.</returns>
		public override string GetDescription()
		{
			var str = Code.ToString();
			// A missing message takes the default text and is kept. A null alternate server is
			// reported in the text instead of throwing.
			if (Message == null)
			{
				Message = "Server responded with 300 Try Alternate.";
			}
			str = str + " " + Message.Trim();

			if (AlternateServer != null)
			{
				str = str + " " + AlternateServer.ToString();
			}
			else
			{
				str += " Alternate server attribute missing.";
			}

			return str;
		}
	}
}
