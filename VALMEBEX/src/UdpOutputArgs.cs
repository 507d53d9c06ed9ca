namespace VALMEBEX
{
/// <summary>
/// Defines the arguments that are returned to a UDP delegate once a UDP operation has completed.
/// </summary>
public abstract class UdpOutputArgs : Dynamic
{
	/// <summary>
	/// Gets or sets the socket.
	/// </summary>
	/// <value>The socket.</value>
	public UdpSocket Socket { get; set; }

	/// <summary>
	/// Gets or sets the state.
	/// </summary>
	/// <value>The state.</value>
	public object State { get; set; }

	/// <summary>
	/// Initializes a new instance of the <see cref="VALMEBEX.UdpOutputArgs"/> class.
	/// </summary>
	protected UdpOutputArgs()
	{
	}
}
}
