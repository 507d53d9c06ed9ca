namespace VALMEBEX
{
  /// <summary>
  /// Internal WebSocket active request state object.
  /// </summary>
  internal class WebSocketRequest
  {
    /// <summary>
    /// The HTTP request arguments sent through the WebSocket.
    /// </summary>
    public HttpRequestArgs Args { get; set; }

    /// <summary>
    /// The callback to call when finished.
    /// </summary>
    public SingleAction<HttpResponseArgs> Callback { get; set; }
  }
}
