namespace VALMEBEX
{
/// <summary>
/// Defines the arguments that are returned to a delegate once a TCP accept succeeds.
/// </summary>
public class TcpAcceptSuccessArgs : TcpOutputArgs
{
	/// <summary>
	/// Gets or sets the accept socket.
	/// </summary>
	/// <value>The accept socket.</value>
	public TcpSocket AcceptSocket { get; set; }
}
}
