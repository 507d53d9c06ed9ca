namespace VALMEBEX.WebSync
{
  /// <summary>
  /// The core unit of processing on <see cref="Client"/>.
  /// </summary>
  internal class ClientRequest : Dynamic
  {
    /// <summary>
    /// Gets or sets the message.
    /// </summary>
    public Message Message { get; set; }

    /// <summary>
    /// Gets or sets the callback.
    /// </summary>
    public SingleAction<ClientResponseArgs> Callback { get; set; }
  }
}
