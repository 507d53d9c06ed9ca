using System;
using System.Collections.Generic;

namespace VALMEBEX.WebSync
{
  /// <summary>
  /// A simple API to pass information during the send queue processing.
  /// </summary>
  internal class ClientSendState
  {
    /// <summary>
    /// Gets or sets the requests.
    /// </summary>
    public ClientRequest[] Requests { get; set; }

    /// <summary>
    /// Gets or sets the request mapping.
    /// </summary>
    public Dictionary<String, ClientRequest> RequestMapping { get; set; }

    /// <summary>
    /// Gets or sets a flag to indicate if this request uses a separate stream connection for results.
    /// </summary>
    public Boolean IsStream { get; set; }
  }
}
