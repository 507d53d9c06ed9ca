namespace VALMEBEX
{
/// <summary>
/// Defines the arguments that are returned to a TCP delegate after a TCP receive has completed.
/// </summary>
public class TcpReceiveCompleteArgs : TcpOutputArgs
{
	/// <summary>
	/// Gets the receive timeout, in milliseconds.
	/// </summary>
	/// <value>The receive timeout, in milliseconds.</value>
	public int Timeout { get; set; }
}
}
