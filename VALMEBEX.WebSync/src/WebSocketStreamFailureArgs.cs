namespace VALMEBEX.WebSync
{
  /// <summary>
  /// Contains the details of a WebSocket stream failure.
  /// </summary>
  public class WebSocketStreamFailureArgs : SocketStreamFailureArgs
  {
    /// <summary>
    /// The status code indicating why the WebSocket failed.
    /// </summary>
    public WebSocketStatusCode StatusCode { get; set; }
  }
}
