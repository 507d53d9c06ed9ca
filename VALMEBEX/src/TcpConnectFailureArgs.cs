namespace VALMEBEX
{
using System;

/// <summary>
/// Defines the arguments that are returned to a TCP delegate once a TCP connect failure.
/// </summary>
public class TcpConnectFailureArgs : TcpOutputArgs
{
	/// <summary>
	/// Gets or sets the socket receive timeout, in milliseconds.
	/// </summary>
	/// <value>The socket receive timeout, in milliseconds.</value>
	public int Timeout { get; set; }

	/// <summary>
	/// Gets or sets the exception.
	/// </summary>
	/// <value>The Exception that describes why the TCP connect call has failed.</value>
	public Exception Exception { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the connect attempt timed out.
	/// </summary>
	/// <value><c>true</c> if the connect attempt timed out; otherwise, <c>false</c>.</value>
	public bool TimedOut { get; set; }
}
}
