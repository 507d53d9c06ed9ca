namespace VALMEBEX.WebSync
{
	/**
	 * This enum is used specify the concurrency mode.
	**/
	public enum ConcurrencyMode
	{
		/** This provides low concurrency, where one buffer will be used for reading and for writing. **/
		Low = 1,

		/** This provides high concurrency, where a separate buffer is used for reading and for writing. **/
		High = 2,
		
		/** This specifies the low concurrency mode, for developer convenience. **/
		Default = 1
	}
}
