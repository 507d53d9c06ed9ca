namespace VALMEBEX.IceLink
{
	/// <summary>
	/// ICE parameters (username fragment and password).
	/// </summary>
	public class IceParameters
	{
		/// <summary>
		/// The username fragment.
		/// </summary>
		public string UsernameFragment { get; set; }

		/// <summary>
		/// The password.
		/// </summary>
		public string Password { get; set; }

		/// <summary>
		/// Constructs an ICE parameter object with a username fragment and password.
		/// </summary>
		public IceParameters(string usernameFragment, string password)
		{
			UsernameFragment = usernameFragment;
			Password = password;
		}

		/// <summary>
		/// Determines equality.
		/// </summary>
		internal bool Equals(IceParameters otherParameters)
		{
			var otherUsernameFragment = (otherParameters == null) ? null : otherParameters.UsernameFragment;
			var otherPassword = (otherParameters == null) ? null : otherParameters.Password;

			// All four values must be non-null, so two objects that both have a null field, or a
			// null argument, never count as equal.
			if ((UsernameFragment != null) && (otherUsernameFragment != null) &&
				(Password != null) && (otherPassword != null) &&
				(UsernameFragment == otherUsernameFragment) &&
				(Password == otherPassword))
			{
				return true;
			}
			return false;
		}
	}
}
