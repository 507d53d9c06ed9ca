namespace VALMEBEX
{
using System;

/// <summary>
/// Defines the arguments that apply to the send UDP packet request.
/// </summary>
public class UdpSendArgs : Dynamic
{
	/// <summary>
	/// Gets or sets the buffer to send.
	/// </summary>
	/// <value>The buffer.</value>
	public byte[] Buffer { get; set; }

	/// <summary>
	/// Gets or sets the target IP address.
	/// </summary>
	/// <value>The target IP address.</value>
	public string IPAddress { get; set; }

	/// <summary>
	/// Gets or sets the target port.
	/// </summary>
	/// <value>The target port.</value>
	public int Port { get; set; }

	/// <summary>
	/// Gets or sets the state.
	/// </summary>
	/// <value>The state passed in when the request was made.</value>
	public object State { get; set; }

	/// <summary>
	/// Gets or sets the success delegate, which is called when the send succeeds.
	/// </summary>
	/// <value>The on success delegate.</value>
	public SingleAction<UdpSendSuccessArgs> OnSuccess { get; set; }

	/// <summary>
	/// Gets or sets the failure delegate, which is called when the send fails.
	/// </summary>
	/// <value>The on failure delegate.</value>
	public SingleAction<UdpSendFailureArgs> OnFailure { get; set; }

	/// <summary>
	/// Gets or sets the complete delegate, which is called when the send has completed. 
	/// </summary>
	/// <value>The on complete delegate.</value>
	public SingleAction<UdpSendCompleteArgs> OnComplete { get; set; }

	/// <summary>
	/// Initializes a new instance of the <see cref="VALMEBEX.UdpSendArgs"/> class.
	/// </summary>
	/// <param name="buffer">The buffer to send.</param>
	/// <param name="ipAddress">The target IP address.</param>
	/// <param name="port">The target port.</param>
	/// <param name="state">The state passed in when the request was made.</param>
	public UdpSendArgs(byte[] buffer, string ipAddress, int port, object state)
	{
		// Both the buffer and the address are checked before anything is assigned, so a rejected
		// call never leaves a partly filled instance behind.
		if (buffer == null)
		{
			// A plain Exception is thrown rather than ArgumentNullException, so callers catching
			// only argument exceptions will not catch this one. An empty array passes the check.
			throw new Exception("buffer cannot be null.");
		}

		// Only null is rejected here. An empty or malformed address string is accepted and only
		// surfaces when the send is attempted.
		if (ipAddress == null)
		{
			throw new Exception("ipAddress cannot be null.");
		}

		// The caller's array is stored by reference, not copied, so changing it before the send
		// runs changes what is sent.
		Buffer = buffer;
		IPAddress = ipAddress;
		// The port is not range checked. Any int, including zero or a negative value, is stored as
		// given.
		Port = port;
		State = state;
	}
}
}
