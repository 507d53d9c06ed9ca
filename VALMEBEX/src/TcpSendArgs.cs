namespace VALMEBEX
{
using System;

/// <summary>
/// Defines the arguments used in a TCP send call.
/// </summary>
public class TcpSendArgs : Dynamic
{
	/// <summary>
	/// Gets the buffer to send.
	/// </summary>
	/// <value>The buffer to send.</value>
	public byte[] Buffer { get; set; }

	/// <summary>
	/// Gets the send timeout, in milliseconds.
	/// </summary>
	/// <value>The send timeout, in milliseconds.</value>
	/// <remarks>
	/// <para>
	/// The default value is zero, which means no timeout will be applied to the send call.
	/// </para>
	/// <para>
	/// A pending send call can be aborted by calling the Close function on the connection.
	/// This will trigger the OnFailure callback if one exists.
	/// </para>
	/// </remarks>
	public int Timeout { get; set; }

	/// <summary>
	/// Gets the state.
	/// </summary>
	/// <value>The state that will be passed along to the delegates.</value>
	public object State { get; set; }

	/// <summary>
	/// Gets a value indicating if this <see cref="VALMEBEX.TcpSendArgs"/> WillTimeout.
	/// </summary>
	/// <value><c>true</c> if the send arguments WillTimeout; otherwise, <c>false</c>.</value>
	public bool WillTimeout
	{
		// Positive means the send is timed, and zero or negative means it is not. For example, a
		// timeout of 5000 gives true and 0 gives false.
		get { return Timeout > 0; }
	}

	/// <summary>
	/// Gets the on success delegate. This delegate method will be called with information about the send upon success.
	/// </summary>
	/// <value>The on success delegate. This delegate method will be called with information about the send upon success.</value>
	public SingleAction<TcpSendSuccessArgs> OnSuccess { get; set; }

	/// <summary>
	/// Gets the on failure delegate. This delegate method will be called with information about the send upon failure.
	/// </summary>
	/// <value>The on failure delegate.</value>
	public SingleAction<TcpSendFailureArgs> OnFailure { get; set; }

	/// <summary>
	/// Gets the on complete delegate. This delegate method will be called with information about the send upon completion.
	/// </summary>
	/// <value>The on complete delegate.</value>
	public SingleAction<TcpSendCompleteArgs> OnComplete { get; set; }

	/// <summary>
	/// Initializes a new instance of the <see cref="VALMEBEX.TcpSendArgs"/> class.
	/// </summary>
	/// <param name="buffer">The buffer to send.</param>
	/// <param name="state">The state, which will be passed along to the delegate methods.</param>
	/// <exception cref="Exception">buffer cannot be null.</exception>
	public TcpSendArgs(byte[] buffer, object state) :
		this(buffer, state, 0)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="VALMEBEX.TcpSendArgs"/> class.
	/// </summary>
	/// <param name="buffer">The buffer to send.</param>
	/// <param name="state">The state, which will be passed along to the delegate methods.</param>
	/// <param name="timeout">The send timeout, set to zero or a negative value to specify no timeout.</param>
	/// <exception cref="Exception">buffer cannot be null.</exception>
	public TcpSendArgs(byte[] buffer, object state, int timeout)
	{
		// Null is rejected here, but an empty array is allowed through. Both the two-argument and
		// three-argument constructors reach this check, because the shorter one chains to this
		// one.
		if (buffer == null)
		{
			// A plain Exception is thrown, not ArgumentNullException, which matches the exception
			// documented on both constructors.
			throw new Exception("buffer cannot be null.");
		}

		// The array is kept by reference. A caller that reuses or changes the buffer before the
		// send completes alters the data that goes out.
		Buffer = buffer;
		State = state;
		// The timeout is kept exactly as passed, including negative values. Code that needs to
		// know whether the send is timed should read WillTimeout rather than test this value
		// itself.
		Timeout = timeout;
	}
}
}
