namespace VALMEBEX
{
/// <summary>
/// Defines the arguments that apply to a UDP receive operation.
/// </summary>
public class UdpReceiveArgs : Dynamic
{
	/// <summary>
	/// Gets or sets the state.
	/// </summary>
	/// <value>The state passed in when the receive was made.</value>
	public object State { get; set; }

	/// <summary>
	/// Gets or sets the success delegate, which is called when the receive succeeds. 
	/// </summary>
	/// <value>The on success delegate.</value>
	public SingleAction<UdpReceiveSuccessArgs> OnSuccess { get; set; }

	/// <summary>
	/// Gets or sets the failure delegate, which is called when the receive fails. 
	/// </summary>
	/// <value>The on failure delegate.</value>
	public SingleAction<UdpReceiveFailureArgs> OnFailure { get; set; }

	/// <summary>
	/// Gets or sets the complete delegate, which is called when the receive has completed.
	/// </summary>
	/// <value>The on complete delegate.</value>
	public SingleAction<UdpReceiveCompleteArgs> OnComplete { get; set; }

	/// <summary>
	/// Initializes a new instance of the <see cref="VALMEBEX.UdpReceiveArgs"/> class. 
	/// </summary>
	/// <param name="state">The state passed in with the receive request.</param>
	public UdpReceiveArgs(object state)
	{
		// The state is stored as given, and null is accepted. The success, failure and complete
		// callbacks are left null until the caller assigns them.
		State = state;
	}
}
}
