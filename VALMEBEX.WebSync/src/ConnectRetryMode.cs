namespace VALMEBEX.WebSync
{
	/**
	 * This enum is used specify the connect retry mode.
	**/
	public enum ConnectRetryMode
	{
		/** This provides aggressive connect retry attempts. **/
		Aggressive = 1,

		/** This provides intelligent connect retry attempts. **/
		Intelligent = 2,
		
		/** This will not automatically reconnect. **/
		None = 3,
		
		/** This specifies the intelligent connect retry mode, for developer convenience. **/
		Default = 2
	}
}
