namespace VALMEBEX
{
/// <summary>
/// Defines the arguments that are returned to a delegate once a UDP send request has completed.
/// </summary>
public class UdpSendCompleteArgs : UdpOutputArgs
{
	/// <summary>
	/// Gets or sets the sent buffer.
	/// </summary>
	/// <value>The buffer that was sent.</value>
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
}
}
