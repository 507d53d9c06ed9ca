namespace VALMEBEX
{
using System;

/// <summary>
/// Defines the arguments that are returned to a delegate once a UDP send request has failed.
/// </summary>
public class UdpSendFailureArgs : UdpOutputArgs
{
	/// <summary>
	/// Gets or sets the buffer.
	/// </summary>
	/// <value>The buffer.</value>
	public byte[] Buffer { get; set; }

	/// <summary>
	/// Gets or sets the target IP address.
	/// </summary>
	/// <value>The target IP address.</value>
	public string IPAddress { get; set; }

	/// <summary>
	/// Gets or sets the target port.
	/// </summary>
	/// <value>The target port.</value>
	public int Port { get; set; }

	/// <summary>
	/// Gets or sets the exception.
	/// </summary>
	/// <value>The Exception object that caused the failure, if any.</value>
	public Exception Exception { get; set; }
}
}
