namespace VALMEBEX
{
/// <summary>
/// Defines the arguments that are returned to a TCP delegate once a TCP Send has succeeded.
/// </summary>
public class TcpSendSuccessArgs : TcpOutputArgs
{
	/// <summary>
	/// Gets the buffer sent.
	/// </summary>
	/// <value>The buffer that was sent.</value>
	public byte[] Buffer { get; set; }

	/// <summary>
	/// Gets the send timeout, in milliseconds.
	/// </summary>
	/// <value>The Send timeout, in milliseconds. </value>
	public int Timeout { get; set; }
}
}
