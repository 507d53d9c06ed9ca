using System;

namespace VALMEBEX.IceLink.Stun
{
	/// <summary>
	/// A stale-nonce error.
	/// </summary>
	public class StaleNonceError : Error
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
			// The default text is stored when no message was given. A missing nonce or realm is
			// reported as "missing" rather than throwing.
			if (Message == null)
			{
				Message = "Server responded with 438 Stale Nonce.";
			}
			return str + " " + Message.Trim() + " Nonce: " + ((Nonce != null) ? Nonce.Value : "missing") + " Realm: " + ((Realm != null) ? Realm.Value : "missing");
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="StaleNonceError"/> class.
		/// </summary>
		public StaleNonceError() : this(null, null, null) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="StaleNonceError"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public StaleNonceError(string message) : this(message, null, null) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="StaleNonceError"/> class.
		/// </summary>
		/// <param name="nonce">The nonce.</param>
		/// <param name="realm">The realm.</param>
		public StaleNonceError(NonceAttribute nonce, RealmAttribute realm) : this(null, nonce, realm) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="StaleNonceError"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="nonce">The nonce.</param>
		/// <param name="realm">The realm.</param>
		public StaleNonceError(string message, NonceAttribute nonce, RealmAttribute realm) : base(ErrorCode.StunStaleNonce, message)
		{
			// Either may be null. GetDescription handles both cases.
			Nonce = nonce;
			Realm = realm;
		}
	}
}
