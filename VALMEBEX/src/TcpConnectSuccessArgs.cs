namespace VALMEBEX
{
/// <summary>
/// Defines the arguments that are returned to a TCP delegate once a TCP connect operation has succeeded.
/// </summary>
public class TcpConnectSuccessArgs : TcpOutputArgs
{
	/// <summary>
	/// Gets or sets the socket receive timeout, in milliseconds.
	/// </summary>
	/// <value>The socket receive timeout, in milliseconds.</value>
	public int Timeout { get; set; }
}
}
