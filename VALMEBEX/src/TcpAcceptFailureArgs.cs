namespace VALMEBEX
{
using System;

/// <summary>
/// Defines the arguments that are returned to a delegate once a TCP accept request has failed.
/// </summary>
public class TcpAcceptFailureArgs : TcpOutputArgs
{
	/// <summary>
	/// Gets or sets the exception associated with the failure.
	/// </summary>
	/// <value>The exception that caused the failure.</value>
	public Exception Exception { get; set; }
}
}
