using System;

namespace VALMEBEX.WebSync
{
  /// <summary>
  /// Stores default information as needed at runtime.
  /// </summary>
  public class Defaults
  {
    /// <summary>
    /// Gets the default WebSync domain key.
    /// </summary>
    public static Guid DomainKey
    {
      get
      {
        // The domain key is fixed for the life of the process, so every caller that relies on the
        // default gets the same value.
        return _DomainKey;
      }
    }

    /// <summary>
    /// The default WebSync domain key.
    /// </summary>
    private static readonly Guid _DomainKey = new Guid("11111111-1111-1111-1111-111111111111");

    /// <summary>
    /// Gets the default WebSync domain name.
    /// </summary>
    public static String DomainName
    {
      get
      {
        // This is only a fallback used when nothing else supplies a domain name.
        return _DomainName;
      }
    }

    /// <summary>
    /// The default WebSync domain name.
    /// </summary>
    private static readonly String _DomainName = "localhost";
  }
}
