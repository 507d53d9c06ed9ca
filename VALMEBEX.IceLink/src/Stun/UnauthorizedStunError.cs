using System;

namespace VALMEBEX.IceLink.Stun
{
	/// <summary>
	/// An unauthorized error.
	/// </summary>
	public class UnauthorizedStunError : Error
	{
		/// <summary>
		/// Gets the nonce.
		/// </summary>
		/// <value>The nonce.</value>
		public NonceAttribute Nonce { get; private set; }

		/// <summary>
		/// Gets the realm.
		/// </summary>
		/// <value>The realm.</value>
		public RealmAttribute Realm { get; private set; }

		/// <summary>
		/// Gets the description.
		/// </summary>
		/// <returns>The description.</returns>
		public override string GetDescription()
		{
			var str = Code.ToString();
			if (Message == null)
			{
				Message = "Server responded with 401 Unauthorized.";
			}
			// A null nonce or realm is shown as "missing". The default message is stored on first
			// use.
			return str + " " + Message.Trim() + " Nonce: " + ((Nonce != null) ? Nonce.Value : "missing") + " Realm: " + ((Realm != null) ? Realm.Value : "missing");
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UnauthorizedStunError"/> class.
		/// </summary>
		public UnauthorizedStunError() : this(null) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="UnauthorizedStunError"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public UnauthorizedStunError(string message) : this(null, null, message) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="UnauthorizedStunError"/> class.
		/// </summary>
		/// <param name="nonce">The nonce.</param>
		/// <param name="realm">The realm.</param>
		/// <param name="message">The message.</param>
		public UnauthorizedStunError(NonceAttribute nonce, RealmAttribute realm, string message) : base(ErrorCode.StunUnauthorized, message)
		{
			Nonce = nonce;
			Realm = realm;
		}
	}
}
