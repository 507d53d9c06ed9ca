namespace VALMEBEX
{
/// <summary>
/// Defines the arguments used in a WebSocket Close call.
/// </summary>
public class WebSocketCloseArgs : Dynamic
{
	/// <summary>
	/// Gets or sets the completion handler, which will be called once the socket has been closed.
	/// </summary>
	/// <value>The on complete.</value>
	public SingleAction<WebSocketCloseCompleteArgs> OnComplete { get; set; }

	/// <summary>
	/// Gets or sets the status code that the WebSocket should close with.
	/// </summary>
	/// <value>The status code.</value>
	public WebSocketStatusCode StatusCode { get; set; }

	/// <summary>
	/// Gets or sets the reason. This is a short string that is passed to the other party of the WebSocket,
	/// describing why the WebSocket is closing.
	/// </summary>
	/// <value>The reason.</value>
	public string Reason { get; set; }

	/// <summary>
	/// Initializes a new instance of the <see cref="WebSocketCloseArgs"/> class.
	/// </summary>
	public WebSocketCloseArgs()
	{
		// The defaults describe a normal close with no reason text. A close made without setting
		// anything therefore sends the Normal status code.
		StatusCode = WebSocketStatusCode.Normal;
		// The reason starts as an empty string rather than null, so code reading it does not need
		// a null check unless a caller assigns null later.
		Reason = string.Empty;
	}
}

/// <summary>
/// Defines the arguments that are returned to the complete handler of a Close call.
/// </summary>
public class WebSocketCloseCompleteArgs : Dynamic
{
	/// <summary>
	/// Gets or sets the close arguments.
	/// </summary>
	/// <value>The close arguments.</value>
	public WebSocketCloseArgs CloseArgs { get; set; }

	/// <summary>
	/// Gets or sets the status code that the WebSocket closed with.
	/// </summary>
	/// <value>The status code.</value>
	public WebSocketStatusCode StatusCode { get; set; }

	/// <summary>
	/// Gets or sets the descriptive reason string that describes why the WebSocket closed.
	/// </summary>
	/// <value>The reason.</value>
	public string Reason { get; set; }
}
}
