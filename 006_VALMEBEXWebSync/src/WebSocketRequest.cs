namespace VALMEBEX.WebSync
{
  /// <summary>
  /// Internal WebSocket active request state object.
  /// </summary>
  internal class WebSocketRequest
  {
    /// <summary>
    /// The message request arguments.
    /// </summary>
    public MessageRequestArgs Args { get; set; }

    /// <summary>
    /// The callback to call when finished.
    /// </summary>
    public SingleAction<MessageResponseArgs> Callback { get; set; }
  }
}
