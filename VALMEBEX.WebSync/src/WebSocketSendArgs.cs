namespace VALMEBEX.WebSync
{
  /// <summary>
  /// Contains the details of a websocket message to send.
  /// </summary>
  public class WebSocketSendArgs : Dynamic
  {
    /// <summary>
    /// The text contents.
    /// </summary>
    public string TextMessage { get; set; }

    /// <summary>
    /// The binary content.
    /// </summary>
    public byte[] BinaryMessage { get; set; }

    /// <summary>
    /// Gets our sets the timeout.
    /// </summary>
    public int Timeout { get; set; }

    /// <summary>
    /// Determines if the data is in binary or text format.
    /// </summary>
    internal bool IsText
    {
      // True whenever TextMessage is set, so a send carrying both bodies counts as text.
      get { return TextMessage != null; }
    }

    public WebSocketSendArgs()
      : base()
    {
      // The 15 s default is overwritten by the request timeout in SendMessagesAsync.
      Timeout = 15000;
    }
  }
}
