namespace VALMEBEX.WebSync
{
  /// <summary>
  /// The type of WebSocket frame received.
  /// </summary>
  /// <remarks>See <a href="http://tools.ietf.org/html/rfc6455#page-26">http://tools.ietf.org/html/rfc6455#page-26</a> for more details.</remarks>
  internal enum WebSocketFrameType
  {
    /// <summary>
    /// The frame type hasn't been specified.
    /// </summary>
    Unknown = 1,

    /// <summary>
    /// The frame type is a continuation frame.
    /// </summary>
    Continuation,

    /// <summary>
    /// The frame type is text.
    /// </summary>
    Text,

    /// <summary>
    /// The frame type is binary.
    /// </summary>
    Binary,

    /// <summary>
    /// The frame type is for closing the connection.
    /// </summary>
    Close,

    /// <summary>
    /// The frame type is an internal ping.
    /// </summary>
    Ping,

    /// <summary>
    /// The frame type is an internal pong.
    /// </summary>
    Pong
  }

  /// <summary>
  /// The status code returned by the server when closing a WebSocket.
  /// </summary>
  /// <remarks>See <a href="http://tools.ietf.org/html/rfc6455#page-45">http://tools.ietf.org/html/rfc6455#page-45</a> for more details.</remarks>
  public enum WebSocketStatusCode
  {
    /// <summary>
    /// Values follow the close status codes of RFC 6455 and must not be renumbered.
    /// </summary>
    Normal = 1000,
    GoingAway = 1001,
    ProtocolError = 1002,
    InvalidType = 1003,
    /// <summary>
    /// 1005 and 1006 are local indications that a close carried no status or ended abnormally; 1004
    /// is not defined here.
    /// </summary>
    NoStatus = 1005,
    Abnormal = 1006,
    InvalidData = 1007,
    PolicyViolation = 1008,
    MessageTooLarge = 1009,
    UnsupportedExtension = 1010,
    UnexpectedCondition = 1011,
    /// <summary>
    /// 1015 reports a TLS handshake failure; there is no member for 1012 to 1014.
    /// </summary>
    SecureHandshakeFailure = 1015
  }
}
