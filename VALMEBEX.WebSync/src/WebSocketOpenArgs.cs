using System.Collections.Specialized;

namespace VALMEBEX.WebSync
{
  /// <summary>
  /// Contains the details of a WebSocket open request.
  /// </summary>
  public class WebSocketOpenArgs : Dynamic
  {
    /// <summary>
    /// The headers to use when the WebSocket opens.
    /// </summary>
    public NameValueCollection Headers { get; set; }

    /// <summary>
    /// The callback invoked in case of a successful connection.
    /// </summary>
    public SingleAction<WebSocketOpenSuccessArgs> OnSuccess { get; set; }

    /// <summary>
    /// The callback invoked in case of a failed connection.
    /// </summary>
    public SingleAction<WebSocketOpenFailureArgs> OnFailure { get; set; }

    /// <summary>
    /// The callback invoked in case of a failure while streaming messages.
    /// </summary>
    public SingleAction<WebSocketStreamFailureArgs> OnStreamFailure { get; set; }

    /// <summary>
    /// The callback invoked when the HTTP request is created.
    /// </summary>
    public SingleAction<HttpRequestCreatedArgs> OnRequestCreated { get; set; }

    /// <summary>
    /// The callback invoked when the http response is received.
    /// </summary>
    public SingleAction<HttpResponseReceivedArgs> OnResponseReceived { get; set; }

    /// <summary>
    /// The callback invoked when a WebSocket message is received.
    /// </summary>
    public SingleAction<WebSocketReceiveArgs> OnReceive { get; set; }

    /// <summary>
    /// How long to wait while establishing a WebSocket connection before timing out.
    /// </summary>
    public int HandshakeTimeout { get; set; }

    /// <summary>
    /// How long to wait while streaming WebSocket messages before timing out.
    /// </summary>
    public int StreamTimeout { get; set; }
    
    /// <summary>
    /// An object identifying the sender of the WebSocket connection.
    /// </summary>
    public object Sender { get; set; }

    public WebSocketOpenArgs()
      : base()
    {
      // Both timeouts are in milliseconds: a 15 s handshake and a 40 s stream timeout.
      HandshakeTimeout = 15000;
      StreamTimeout = 40000;
    }
  }
}
