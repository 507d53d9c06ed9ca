namespace VALMEBEX
{
/// <summary>
/// Defines the arguments that are returned to a TCP Send delegate once a TCP Send has completed.
/// </summary>
public class TcpSendCompleteArgs : TcpOutputArgs
{
	/// <summary>
	/// Gets the buffer sent.
	/// </summary>
	/// <value>The buffer sent.</value>
	public byte[] Buffer { get; set; }

	/// <summary>
	/// Gets the send timeout, in milliseconds.
	/// </summary>
	/// <value>The send timeout, in milliseconds.</value>
	public int Timeout { get; set; }
}
}
