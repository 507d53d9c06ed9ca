namespace VALMEBEX
{
using System;

/// <summary>
/// Defines the arguments that are returned to a TCP delegate upon a TCP send failure.
/// </summary>
public class TcpSendFailureArgs : TcpOutputArgs
{
	/// <summary>
	/// Gets or sets the buffer.
	/// </summary>
	/// <value>The buffer that was sent.</value>
	public byte[] Buffer { get; set; }

	/// <summary>
	/// Gets the send timeout, in milliseconds.
	/// </summary>
	/// <value>The send timeout, in milliseconds.</value>
	public int Timeout { get; set; }

	/// <summary>
	/// Gets the exception.
	/// </summary>
	/// <value>The Exception that describes the reason for the failure.</value>
	public Exception Exception { get; set; }

	/// <summary>
	/// Gets a value indicating if the TCP Send TimedOut.
	/// </summary>
	/// <value><c>true</c> if the TCP Send TimedOut; otherwise, <c>false</c>.</value>
	public bool TimedOut { get; set; }
}
}
