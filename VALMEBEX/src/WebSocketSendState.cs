using System;

namespace VALMEBEX
{
  /// <summary>
  /// An abstraction that represents a Web Socket send state.
  /// </summary>
  class WebSocketSendState
  {

    /// <summary>
    /// Gets or sets the send args.
    /// </summary>
    public WebSocketSendArgs SendArgs { get; set; }

    /// <summary>
    /// Gets or sets the request bytes to send.
    /// </summary>
    public Byte[] RequestBytes { get; set; }

  }

}
