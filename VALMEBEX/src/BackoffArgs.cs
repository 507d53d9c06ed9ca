namespace VALMEBEX
{
	/// <summary>
	/// Passed to a retry backoff callback, which returns the time in milliseconds to wait before
	/// the next retry.
	/// </summary>
	public class BackoffArgs
	{
		/// <summary>
		/// The retry's index, 0 for the first retry.
		/// </summary>
		public int Index
		{
			get;
			set;
		}

		/// <summary>
		/// The time in milliseconds that the callback returned for the previous retry.
		/// </summary>
		public int LastTimeout
		{
			get;
			set;
		}
	}
}
