using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.Serialization.Json;

namespace VALMEBEX
{
  /// <summary>
  /// Clase encargada de serializar/deserializar objetos al formato JSON utilizando un proveedor registrado para ello. Por defecto el
  /// proveedor es una versión managed de JSON (VALMEBEX.DataContractJsonProvider).
  /// </summary>
  public class Json
  {
    /// <summary>
    /// Lazily filled by the Provider getter, so it stays null until the first access.
    /// </summary>
    private static JsonProvider _Provider;

    /// <summary>
    /// Establece/Obtiene el proveedor a utilizar para serializar/deserializar objetos en formato JSON.
    /// </summary>
    public static JsonProvider Provider
    {
      get
      {
        // Not locked, so two threads racing on first access may each build a default provider; the
        // last one assigned wins.
        if(_Provider == null) _Provider = GetDefault();
        return _Provider;
      }

      set
      {
        // Assigning null restores the default provider instead of storing null, so Provider is
        // never null after a get.
        if(value == null) value = GetDefault();
        _Provider = value;
      }
    }

    private static JsonProvider GetDefault()
    {
      // A fresh default instance is created on each call, so resetting to null discards any state
      // held by the previous provider.
      return new DataContractJsonProvider();
    }

    /// <summary>
    /// Serializa un objeto al formato JSON utilizando el proveedor registrado en VALMEBEX.Json.Provider.
    /// </summary>
    /// <typeparam name="T">Tipo de dato del objeto a serializar.</typeparam>
    /// <param name="value">Objeto que será serializado.</param>
    /// <returns>Objeto serializado con formato JSON.</returns>
    public static string Serialize<T>(T value)
    {
      // Reads Provider on every call, so swapping the provider takes effect on the next
      // serialization.
      return Provider.Serialize<T>(value); 
    }

    /// <summary>
    /// Deserializa un objeto con formato JSON utilizando el proveedor registrado en VALMEBEX.Json.Provider.
    /// </summary>
    /// <typeparam name="T">Tipo de dato del objeto a deserializar.</typeparam>
    /// <param name="valueJson">Objeto en formato JSON que será deserializado.</param>
    /// <returns>Objeto retornado por la deserialización.</returns>
    public static T Deserialize<T>(string valueJson)
    {
      return Provider.Deserialize<T>(valueJson);
    }
  } //Class.

  /// <summary>
  /// Clase abstracta que deben implementar los proveedores de servicios de serialización utilizado en VALMEBEX.Json.
  /// </summary>
  public abstract class JsonProvider
  {
    /// <summary>
    /// Serializa un objeto al formato JSON.
    /// </summary>
    /// <typeparam name="T">Tipo de dato del objeto a serializar.</typeparam>
    /// <param name="value">Objeto que será serializado.</param>
    /// <returns>Objeto serializado con formato JSON.</returns>
    public abstract string Serialize<T>(T value);

    /// <summary>
    /// Deserializa un objeto con formato JSON.
    /// </summary>
    /// <typeparam name="T">Tipo de dato del objeto a deserializar.</typeparam>
    /// <param name="valueJson">Objeto en formato JSON que será deserializado.</param>
    /// <returns>Objeto retornado por la deserialización.</returns>
    public abstract T Deserialize<T>(string valueJson);
  } //Class.

  #region Dictionary
  /// <summary>
  /// These maps add no members; the named subclasses give each string-to-number dictionary a
  /// concrete, non-generic type.
  /// </summary>
  public class DoubleMap : Dictionary<string, double> { }
  public class FloatMap : Dictionary<string, float> { }
  public class IntegerMap : Dictionary<string, int> { }
  public class LongMap : Dictionary<string, long> { }
  public class ShortMap : Dictionary<string, short> { }
  #endregion
}
