namespace VALMEBEX
{
using System.Net.Sockets;

/// <summary>
/// Defines the arguments used in a TCP receive call.
/// </summary>
public class TcpReceiveArgs : Dynamic
{
	/// <summary>
	/// Gets the receive timeout, in milliseconds.
	/// </summary>
	/// <value>The timeout.</value>
	/// <remarks>
	/// <para>
	/// The default value is zero, which means no timeout will be applied to the receive call.
	/// </para>
	/// <para>
	/// A pending receive call can be aborted by calling the Close function on the connection.
	/// This will trigger the OnFailure callback if one exists.
	/// </para>
	/// </remarks>
	public int Timeout { get; set; }

	/// <summary>
	/// Gets the state.
	/// </summary>
	/// <value>The state that will be passed into the callback methods.</value>
	public object State { get; set; }

	/// <summary>
	/// Gets a value indicating if the receive call WillTimeout.
	/// </summary>
	/// <value><c>true</c> if the receive call WillTimeout; otherwise, <c>false</c>.</value>
	public bool WillTimeout
	{
		// Only a strictly positive value counts as a timeout. Zero and every negative value mean
		// no timeout, so a timeout of -1 gives false here.
		get { return Timeout > 0; }
	}

	/// <summary>
	/// Gets the on success delegate, this will be called with information about the receive upon success.
	/// </summary>
	/// <value>The on success delegate.</value>
	public SingleAction<TcpReceiveSuccessArgs> OnSuccess { get; set; }

	/// <summary>
	/// Gets the on failure delegate, this will be called with information about the receive upon failure.
	/// </summary>
	/// <value>The on failure delegate.</value>
	public SingleAction<TcpReceiveFailureArgs> OnFailure { get; set; }

	/// <summary>
	/// Gets the on complete delegate, this will be called with information about the receive upon completion.
	/// </summary>
	/// <value>The on complete delegate.</value>
	public SingleAction<TcpReceiveCompleteArgs> OnComplete { get; set; }

	/// <summary>
	/// Initializes a new instance of the <see cref="VALMEBEX.TcpReceiveArgs"/> class.
	/// </summary>
	/// <param name="state">The token state.</param>
	public TcpReceiveArgs(object state) :
		this(state, 0)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="VALMEBEX.TcpReceiveArgs"/> class.
	/// </summary>
	/// <param name="state">The token state.</param>
	/// <param name="timeout">The receive timeout, set to zero or a negative value to specify no timeout.</param>
	public TcpReceiveArgs(object state, int timeout)
	{
		// The state may be null. It is handed back unchanged on the output arguments.
		State = state;
		// The value is stored as given, with no clamping. A negative timeout is kept as negative,
		// and WillTimeout alone decides that it means no timeout.
		Timeout = timeout;
	}
}
}
