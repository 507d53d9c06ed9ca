namespace VALMEBEX
{
/// <summary>
/// Defines the arguments that are returned to a delegate when a HTTP response has been received.
/// </summary>
public class HttpResponseReceivedArgs
{
	/// <summary>
	/// Gets or sets the arguments that the request was made with.
	/// </summary>
	/// <value>
	/// The request arguments.
	/// </value>
	public HttpRequestArgs RequestArgs { get; set; }

	/// <summary>
	/// Gets or sets the sender.
	/// </summary>
	/// <value>
	/// The sender.
	/// </value>
	public object Sender { get; set; }

	/// <summary>
	/// Gets or sets the response.
	/// </summary>
	/// <value>
	/// The response.
	/// </value>
	public System.Net.WebResponse Response { get; set; }

	/// <summary>
	/// Gets or sets the content received with the response.
	/// </summary>
	/// <value>
	/// The content.
	/// </value>
	public byte[] Content { get; set; }
}
}
