namespace VALMEBEX
{
/// <summary>
/// Defines the arguments that are returned to a TCP delegate once a TCP operation has completed.
/// </summary>
public abstract class TcpOutputArgs : Dynamic
{
	/// <summary>
	/// Gets or sets the socket.
	/// </summary>
	/// <value>The socket.</value>
	public TcpSocket Socket { get; set; }

	/// <summary>
	/// Gets or sets the state.
	/// </summary>
	/// <value>The state.</value>
	public object State { get; set; }

	/// <summary>
	/// Initializes a new instance of the <see cref="VALMEBEX.TcpOutputArgs"/> class.
	/// </summary>
	protected TcpOutputArgs()
	{
	}
}
}
