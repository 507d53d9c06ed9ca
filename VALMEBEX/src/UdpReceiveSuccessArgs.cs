namespace VALMEBEX
{
using System;
using System.Net.Sockets;

/// <summary>
/// Defines the arguments that are returned to a delegate once a UDP receive request has succeeded.
/// </summary>
public class UdpReceiveSuccessArgs : UdpOutputArgs
{
	/// <summary>
	/// Gets or sets the received data buffer.
	/// </summary>
	/// <value>The buffer that has been received.</value>
	public byte[] Buffer { get; set; }

	/// <summary>
	/// Gets or sets the remote IP address from which the packet was received.
	/// </summary>
	/// <value>The remote IP address.</value>
	public string RemoteIPAddress { get; set; }

	/// <summary>
	/// Gets or sets the remote port from which the packet was received.
	/// </summary>
	/// <value>The remote port.</value>
	public int RemotePort { get; set; }

	/// <summary>
	/// Gets or sets the discarded packets count.
	/// </summary>
	/// <value>The discarded packets count.</value>
	public int DiscardedPacketCount { get; set; }
}
}
