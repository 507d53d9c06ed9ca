namespace VALMEBEX
{
using System;
using System.Net.Sockets;

/// <summary>
/// Defines the arguments that are returned to a TCP delegate after a TCP receive call has failed.
/// </summary>
public class TcpReceiveFailureArgs : TcpOutputArgs
{
	/// <summary>
	/// Gets the receive timeout, in milliseconds.
	/// </summary>
	/// <value>The receive timeout, in milliseconds.</value>
	public int Timeout { get; set; }

	/// <summary>
	/// Gets the exception.
	/// </summary>
	/// <value>The Exception, if one exists, that caused the TCP receive call to fail.</value>
	public Exception Exception { get; set; }

	/// <summary>
	/// Gets a value indicating if the TCP receive call TimedOut.
	/// </summary>
	/// <value><c>true</c> if the TCP receive call TimedOut; otherwise, <c>false</c>.</value>
	public bool TimedOut { get; set; }
}
}
