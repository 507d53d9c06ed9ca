namespace VALMEBEX
{
/// <summary>
/// Defines the arguments that are returned to a UDP delegate once a Send request has succeeded.
/// </summary>
public class UdpSendSuccessArgs : UdpOutputArgs
{
	/// <summary>
	/// Gets or sets the buffer sent.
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
	/// <value>The target port. </value>
	public int Port { get; set; }
}
}
