namespace VALMEBEX.WebSync
{
  /// <summary>
  /// Contains the details of a WebSocket open success.
  /// </summary>
  public class WebSocketOpenSuccessArgs : SocketOpenSuccessArgs
  {

  }
}
