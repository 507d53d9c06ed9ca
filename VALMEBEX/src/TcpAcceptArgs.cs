namespace VALMEBEX
{
/// <summary>
/// Defines the arguments that are passed to a TCP accept delegate.
/// </summary>
public class TcpAcceptArgs : Dynamic
{
	/// <summary>
	/// Gets the state.
	/// </summary>
	/// <value>The state.</value>
	public object State { get; set; }

	/// <summary>
	/// Gets or sets the callback that is called when the accept operation has succeeded.
	/// </summary>
	/// <value>The callback that is called when the accept operation has succeeded.</value>
	public SingleAction<TcpAcceptSuccessArgs> OnSuccess { get; set; }

	/// <summary>
	/// Gets or sets the callback that is called when the accept operation has failed.
	/// </summary>
	/// <value>The callback that is called when the accept operation has failed.</value>
	public SingleAction<TcpAcceptFailureArgs> OnFailure { get; set; }

	/// <summary>
	/// Gets or sets the callback that is called when the accept operation has completed.
	/// </summary>
	/// <value>The callback that is called when the accept operation has completed.</value>
	public SingleAction<TcpAcceptCompleteArgs> OnComplete { get; set; }

	/// <summary>
	/// Initializes a new instance of the <see cref="VALMEBEX.TcpAcceptArgs"/> class.
	/// </summary>
	/// <param name="state">The token state.</param>
	public TcpAcceptArgs(object state)
	{
		// Only the state is fixed at construction. The success, failure and complete callbacks
		// start as null and are assigned afterwards through their properties, so a caller that
		// sets none of them gets no callback at all.
		this.State = state;
	}
}
}
