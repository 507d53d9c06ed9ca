namespace VALMEBEX
{
using System;

/// <summary>
/// Defines the arguments that are returned to a TCP delegate once a receive call has succeeded.
/// </summary>
public class TcpReceiveSuccessArgs : TcpOutputArgs
{
	/// <summary>
	/// Gets the receive timeout, in milliseconds.
	/// </summary>
	/// <value>The receive timeout, in milliseconds.</value>
	public int Timeout { get; set; }

	/// <summary>
	/// Gets the buffer that was received.
	/// </summary>
	/// <value>The buffer that was received.</value>
	public byte[] Buffer { get; set; }
}
}
