namespace VALMEBEX
{
using System;

/// <summary>
/// Defines the arguments that are returned to a delegate once a UDP receive request has failed.
/// </summary>
public class UdpReceiveFailureArgs : UdpOutputArgs
{
	/// <summary>
	/// Gets or sets the exception.
	/// </summary>
	/// <value>The Exception that occurred during the failure, if any.</value>
	public Exception Exception { get; set; }
}
}
