namespace VALMEBEX.WebSync
{
  /// <summary>
  /// Contains the details of a received WebSocket message.
  /// </summary>
  public class WebSocketReceiveArgs : Dynamic
  {
    /// <summary>
    /// The text message received.
    /// </summary>
    public string TextMessage { get; set; }

    /// <summary>
    /// The binary message received.
    /// </summary>
    public byte[] BinaryMessage { get; set; }

    /// <summary>
    /// Determines if the message is in text format.
    /// </summary>
    public bool IsText
    {
      // Text wins whenever TextMessage is non-null, even if BinaryMessage is also set.
      get { return TextMessage != null; }
    }
  }
}
