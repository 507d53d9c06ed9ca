namespace VALMEBEX
{
  /// <summary>
  /// Clase que representa un double como un tipo referenciado (class).
  /// Útil para pasar valores de tipo referencia en argumentos IN/OUT de los métodos.
  /// </summary>
  public class DoubleHolder
  {
    /// <summary>
    /// Establece/Obtiene el valor double que almacena esta clase.
    /// </summary>
    public double Value { get; set; }

    /// <summary>
    /// Value starts at 0 until it is set.
    /// </summary>
    public DoubleHolder() { }
    /// <summary>
    /// Because the holder is a class, a method given it can change Value and the caller sees the
    /// change.
    /// </summary>
    public DoubleHolder(double value) { Value = value; }
  } //Class.

  /// <summary>
  /// Clase que representa un float como un tipo referenciado (class).
  /// Útil para pasar valores de tipo referencia en argumentos IN/OUT de los métodos.
  /// </summary>
  public class FloatHolder
  {
    /// <summary>
    /// Establece/Obtiene el valor float que almacena esta clase.
    /// </summary>
    public float Value { get; set; }

    public FloatHolder() { }
    public FloatHolder(float value) { Value = value; }
  } //Class.

  /// <summary>
  /// Clase que representa un entero como un tipo referenciado (class).
  /// Útil para pasar valores de tipo referencia en argumentos IN/OUT de los métodos.
  /// </summary>
  public class IntegerHolder
  {
    /// <summary>
    /// Establece/Obtiene el valor entero que almacena esta clase.
    /// </summary>
    public int Value { get; set; }

    public IntegerHolder() { }
    /// <summary>
    /// Same reference semantics as the other holders; share one instance to pass a value both in
    /// and out.
    /// </summary>
    public IntegerHolder(int value) { Value = value; }
  } //Class.
} //Namespace.
