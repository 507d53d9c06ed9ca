using System;
using System.Collections.Generic;

namespace VALMEBEX.WebSync
{
  /// <summary>
  /// Contains bound records for the publishing client which are sent to notifying clients.
  /// </summary>
  public class PublishingClient : Serializable
  {
    /// <summary>
    /// Creates an instance of this class.
    /// </summary>
    public PublishingClient()
    {
      // Starts with an empty map so lookups work on a new instance without a null check; the other
      // constructor does not give that guarantee.
      BoundRecords = new Dictionary<String, Record>();
    }

    /// <summary>
    /// Creates an instance of this class using the specified parameters.
    /// </summary>
    /// <param name="clientId">The client ID.</param>
    /// <param name="boundRecords">The bound records.</param>
    public PublishingClient(Guid? clientId, Dictionary<String, Record> boundRecords)
    {
      ClientId = clientId;
      // The caller's dictionary is stored as is rather than copied, so later changes to it show up
      // here, and null is accepted.
      BoundRecords = boundRecords;
    }

    /// <summary>
    /// Gets or sets the client ID for this request.
    /// </summary>
    public Guid? ClientId { get; set; }

    /// <summary>
    /// Gets or sets the bound records for this publishing client, mapped by key.
    /// </summary>
    public Dictionary<String, Record> BoundRecords { get; set; }

    /// <summary>
    /// Gets the bound record JSON value for the specified key (if it exists).
    /// </summary>
    /// <param name="key">The key.</param>
    /// <returns></returns>
    public String GetBoundRecordValueJson(String key)
    {
      // BoundRecords can be null through the setter or the second constructor, so a missing map
      // reads as "no such key" and does not throw.
      if (BoundRecords == null)
      {
        return null;
      }
      Record value = null;
      // TryGetValue does a single lookup; a null key still throws here, because Dictionary rejects
      // null keys.
      if (!BoundRecords.TryGetValue(key, out value))
      {
        return null;
      }
      // This also returns null when the key maps to a null record value.
      return value.ValueJson;
    }

    #region Serializable

    /// <summary>
    /// Serializes this object to its JSON representation.
    /// </summary>
    /// <returns></returns>
    public String ToJson()
    {
      return ToJson(this);
    }

    /// <summary>
    /// Serializes the specified instance to its JSON representation.
    /// </summary>
    /// <param name="publishingClient">The instance to serialize.</param>
    /// <returns></returns>
    public static String ToJson(PublishingClient publishingClient)
    {
      return Serializer.SerializePublishingClient(publishingClient);
    }

    /// <summary>
    /// Deserializes the specified JSON to its instance representation.
    /// </summary>
    /// <param name="publishingClientJson">The JSON to deserialize.</param>
    /// <returns></returns>
    public static PublishingClient FromJson(String publishingClientJson)
    {
      return Serializer.DeserializePublishingClient(publishingClientJson);
    }

    #endregion

  }
}
