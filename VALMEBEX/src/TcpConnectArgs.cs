namespace VALMEBEX
{
/// <summary>
/// Defines the arguments that are used in a TCP connect call.
/// </summary>
public class TcpConnectArgs : Dynamic
{
	/// <summary>
	/// Gets or sets the IP address to connect to.
	/// </summary>
	/// <value>The IP address to connect to.</value>
	public string IPAddress { get; set; }

	/// <summary>
	/// Gets or sets the port to connect to.
	/// </summary>
	/// <value>The port to connect to.</value>
	public int Port { get; set; }

	/// <summary>
	/// Gets or sets the socket receive timeout, in milliseconds.
	/// </summary>
	/// <value>The socket receive timeout.</value>
	/// <remarks>
	/// <para>
	/// The receive timeout determines how long the socket will wait for a packet to arrive through a synchronous receive call.
	/// The default value is zero, which means no timeout will be applied on the socket.
	/// </para>
	/// </remarks>
	public int Timeout { get; set; }

	/// <summary>
	/// Gets or sets the state.
	/// </summary>
	/// <value>The state that will be passed to the calback methods.</value>
	public object State { get; set; }

	/// <summary>
	/// Gets a value indicating if this <see cref="VALMEBEX.TcpConnectArgs"/> WillTimeout.
	/// </summary>
	/// <value><c>true</c> if the connect call WillTimeout; otherwise, <c>false</c>.</value>
	public bool WillTimeout
	{
		// A timeout of zero or below reports false, which matches the constructor's rule that zero
		// or a negative value means no timeout. This covers the default of 0 supplied by the
		// three-argument constructor.
		get { return Timeout > 0; }
	}

	/// <summary>
	/// Gets or sets the on success callback, which is called after the connection to the endpoint is complete.
	/// </summary>
	/// <value>The on success callback.</value>
	public SingleAction<TcpConnectSuccessArgs> OnSuccess { get; set; }

	/// <summary>
	/// Gets or sets the on failure callback, which is called when an error occurs when connecting to the endpoint.
	/// </summary>
	/// <value>The on failure callback.</value>
	public SingleAction<TcpConnectFailureArgs> OnFailure { get; set; }

	/// <summary>
	/// Gets or sets the on complete callback, which is called when the connect call is complete, regardless of whether the call succeeded or failed.
	/// </summary>
	/// <value>The on complete callback.</value>
	public SingleAction<TcpConnectCompleteArgs> OnComplete { get; set; }

	/// <summary>
	/// Initializes a new instance of the <see cref="VALMEBEX.TcpConnectArgs"/> class.
	/// </summary>
	/// <param name="ipAddress">The target IP address.</param>
	/// <param name="port">The target port.</param>
	/// <param name="state">State.</param>
	public TcpConnectArgs(string ipAddress, int port, object state) :
		this(ipAddress, port, state, 0)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="VALMEBEX.TcpConnectArgs"/> class.
	/// </summary>
	/// <param name="ipAddress">The target IP address.</param>
	/// <param name="port">The target port.</param>
	/// <param name="state">State.</param>
	/// <param name="timeout">Timeout, in milliseconds, to apply to receive calls on the socket. Set to zero or a negative value to specify no timeout.</param>
	public TcpConnectArgs(string ipAddress, int port, object state, int timeout)
	{
		// Unlike the UDP send constructor, neither the address nor the port is validated here. A
		// null or empty address is stored as given, and any failure appears only when the connect
		// is attempted.
		IPAddress = ipAddress;
		Port = port;
		State = state;
		// This value is the receive timeout applied to the connected socket, in milliseconds. The
		// connect attempt is not timed by it.
		Timeout = timeout;
	}
}
}
