using System;
using System.Collections.Generic;

namespace VALMEBEX.WebSync
{
  /// <summary>
  /// Stores a set of JSON-serialized extension data for the WebSync protocol.
  /// </summary>
  [Serializable]
  public class Extensions : Dynamic
  {
    /// <summary>
    /// Creates an instance of this class.
    /// </summary>
    public Extensions()
    {
      // The map is private and created only here, so Count, Names and GetValueJson never see null.
      ExtensionJsons = new Dictionary<String, String>();
    }

    /// <summary>
    /// Gets or sets the extension JSONs.
    /// </summary>
    private Dictionary<String, String> ExtensionJsons { get; set; }

    /// <summary>
    /// Gets the number of items in the extensions.
    /// </summary>
    public Int32 Count
    {
      get
      {
        return ExtensionJsons.Count;
      }
    }

    /// <summary>
    /// Gets the names in these extensions.
    /// </summary>
    public List<String> Names
    {
      get
      {
        var names = new List<String>();
        // Names is a copy of the keys, so callers can change the list without affecting the
        // extensions, and later changes to the extensions do not show up in it.
        names.AddRange(ExtensionJsons.Keys);
        return names;
      }
    }

    /// <summary>
    /// Gets the extension value JSON for the specified name.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns></returns>
    public String GetValueJson(String name)
    {
      // A missing name returns null, the same value SetValueJson uses to remove an entry, so
      // absent and removed cannot be told apart.
      if (ExtensionJsons.ContainsKey(name))
      {
        return ExtensionJsons[name];
      }
      return null;
    }

    /// <summary>
    /// Sets the extension value JSON for the specified name.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="valueJson">The JSON.</param>
    public void SetValueJson(String name, String valueJson)
    {
      SetValueJson(name, valueJson, true);
    }

    /// <summary>
    /// Sets the extension value JSON for the specified name.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="valueJson">The JSON.</param>
    /// <param name="validate">A flag to indicate if validation should be performed.</param>
    public void SetValueJson(String name, String valueJson, Boolean validate)
    {
      // A null value means remove the entry. An empty string is not null, so it is validated and
      // stored.
      if (valueJson == null)
      {
        if (ExtensionJsons.ContainsKey(name))
        {
          ExtensionJsons.Remove(name);
        }
      }
      else
      {
        // Validation is the default. Message properties pass false because they store output from
        // the serializer.
        if (validate && (!VALMEBEX.Serializer.IsValidJson(valueJson)))
        {
          throw new Exception("The value is not valid JSON.");
        }

        // The indexer adds or replaces, so setting the same name again overwrites the earlier
        // JSON.
        ExtensionJsons[name] = valueJson;
      }
      // The object is marked dirty even when the remove found nothing or the value did not change.
      IsDirty = true;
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
    /// <param name="extensions">The instance to serialize.</param>
    /// <returns></returns>
    public static String ToJson(Extensions extensions)
    {
      return Serializer.SerializeExtensions(extensions);
    }

    /// <summary>
    /// Deserializes the specified JSON to its instance representation.
    /// </summary>
    /// <param name="extensionsJson">The JSON to deserialize.</param>
    /// <returns></returns>
    public static Extensions FromJson(String extensionsJson)
    {
      return Serializer.DeserializeExtensions(extensionsJson);
    }

    #endregion

  }
}
