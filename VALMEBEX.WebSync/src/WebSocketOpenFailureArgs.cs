namespace VALMEBEX.WebSync
{
  /// <summary>
  /// Contains the details of a WebSocket request failure.
  /// </summary>
  public class WebSocketOpenFailureArgs : SocketOpenFailureArgs
  {
    /// <summary>
    /// The close status code reported when opening fails.
    /// </summary>
    public WebSocketStatusCode StatusCode { get; set; }
  }
}
