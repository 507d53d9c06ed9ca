/*
 * Five classes each wrap a private List of double, float, int, long or short and expose count,
 * append, insert, range removal, range copy, indexed read and array export. The classes share no
 * state. The overloads taking another collection read its private list directly, which C# allows
 * between instances of the same class. Reads hand back values or new arrays, so the stored list
 * changes only through these methods.
 */
using System.Collections.Generic;

namespace VALMEBEX
{
  /// <summary>
  /// Clase que encapsula una lista de números de punto flotante (double) de precisión doble.
  /// </summary>
  public class DoubleCollection
  {
    /// <summary>
    /// Held only by this instance; GetRange and ToArray return copies rather than this list.
    /// </summary>
    private List<double> _List;

    /// <summary>
    /// Obtiene el número de elementos en la colección.
    /// </summary>
    public int Count { get { return _List.Count; } }

    public DoubleCollection()
    {
      _List = new List<double>();
    }

    /// <summary>
    /// Copies buffer's elements, so later writes to the array are not seen; a null buffer throws
    /// ArgumentNullException.
    /// </summary>
    public DoubleCollection(double[] buffer)
    {
      _List = new List<double>(buffer);
    }

    /// <summary>
    /// Appends at the end; duplicates and NaN are stored as given.
    /// </summary>
    public void Add(double b)
    {
      _List.Add(b);
    }

    /// <summary>
    /// Appends a copy of buffer's items; a null buffer throws ArgumentNullException.
    /// </summary>
    public void AddRange(double[] buffer)
    {
      _List.AddRange(buffer);
    }

    /// <summary>
    /// Appends the other collection's items in order; a null collection throws
    /// NullReferenceException when its list is read.
    /// </summary>
    public void AddRange(DoubleCollection collection)
    {
      _List.AddRange(collection._List);
    }

    /// <summary>
    /// Removes count items from index on, so [1,2,3,4] with (1, 2) leaves [1,4]; a negative index
    /// or count, or index + count past Count, throws.
    /// </summary>
    public void RemoveRange(int index, int count)
    {
      _List.RemoveRange(index, count);
    }

    /// <summary>
    /// Inserts before the item at index, and an index equal to Count appends: [1,4] with (1, [2,3])
    /// gives [1,2,3,4].
    /// </summary>
    public void InsertRange(int index, double[] buffer)
    {
      _List.InsertRange(index, buffer);
    }

    /// <summary>
    /// Inserts the other collection's items at index, with the same index rule as the array
    /// overload.
    /// </summary>
    public void InsertRange(int index, DoubleCollection collection)
    {
      _List.InsertRange(index, collection._List);
    }

    /// <summary>
    /// Returns a new array, so edits to it do not reach the list; bounds follow the same rule as
    /// RemoveRange.
    /// </summary>
    public double[] GetRange(int index, int count)
    {
      return _List.GetRange(index, count).ToArray();
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException when index is negative or not below Count.
    /// </summary>
    public double Get(int index)
    {
      return _List[index];
    }

    /// <summary>
    /// Returns a new array in list order; an empty collection gives an empty array.
    /// </summary>
    public double[] ToArray()
    {
      return _List.ToArray();
    }
  } //Class.

  /// <summary>
  /// Same members and rules as DoubleCollection, with float elements.
  /// </summary>
  public class FloatCollection
  {
    private List<float> _List;

    /// <summary>
    /// Obtiene el número de elementos en la colección.
    /// </summary>
    public int Count { get { return _List.Count; } }

    public FloatCollection()
    {
      _List = new List<float>();
    }

    public FloatCollection(float[] buffer)
    {
      _List = new List<float>(buffer);
    }

    public void Add(float b)
    {
      _List.Add(b);
    }

    public void AddRange(float[] buffer)
    {
      _List.AddRange(buffer);
    }

    public void AddRange(FloatCollection collection)
    {
      _List.AddRange(collection._List);
    }

    public void RemoveRange(int index, int count)
    {
      _List.RemoveRange(index, count);
    }

    public void InsertRange(int index, float[] buffer)
    {
      _List.InsertRange(index, buffer);
    }

    public void InsertRange(int index, FloatCollection collection)
    {
      _List.InsertRange(index, collection._List);
    }

    public float[] GetRange(int index, int count)
    {
      return _List.GetRange(index, count).ToArray();
    }

    public float Get(int index)
    {
      return _List[index];
    }

    public float[] ToArray()
    {
      return _List.ToArray();
    }
  } //Class.

  /// <summary>
  /// Same members and rules as DoubleCollection, with int elements.
  /// </summary>
  public class IntegerCollection
  {
    private List<int> _List;

    /// <summary>
    /// Obtiene el número de elementos en la colección.
    /// </summary>
    public int Count { get { return _List.Count; } }

    public IntegerCollection()
    {
      _List = new List<int>();
    }

    public IntegerCollection(int[] buffer)
    {
      _List = new List<int>(buffer);
    }

    public void Add(int b)
    {
      _List.Add(b);
    }

    public void AddRange(int[] buffer)
    {
      _List.AddRange(buffer);
    }

    public void AddRange(IntegerCollection collection)
    {
      _List.AddRange(collection._List);
    }

    public void RemoveRange(int index, int count)
    {
      _List.RemoveRange(index, count);
    }

    public void InsertRange(int index, int[] buffer)
    {
      _List.InsertRange(index, buffer);
    }

    public void InsertRange(int index, IntegerCollection collection)
    {
      _List.InsertRange(index, collection._List);
    }

    public int[] GetRange(int index, int count)
    {
      return _List.GetRange(index, count).ToArray();
    }

    public int Get(int index)
    {
      return _List[index];
    }

    public int[] ToArray()
    {
      return _List.ToArray();
    }
  } //Class.

  /// <summary>
  /// Same members and rules as DoubleCollection, with long elements.
  /// </summary>
  public class LongCollection
  {
    private List<long> _List;

    /// <summary>
    /// Obtiene el número de elementos en la colección.
    /// </summary>
    public int Count { get { return _List.Count; } }

    public LongCollection()
    {
      _List = new List<long>();
    }

    public LongCollection(long[] buffer)
    {
      _List = new List<long>(buffer);
    }

    public void Add(long b)
    {
      _List.Add(b);
    }

    public void AddRange(long[] buffer)
    {
      _List.AddRange(buffer);
    }

    public void AddRange(LongCollection collection)
    {
      _List.AddRange(collection._List);
    }

    public void RemoveRange(int index, int count)
    {
      _List.RemoveRange(index, count);
    }

    public void InsertRange(int index, long[] buffer)
    {
      _List.InsertRange(index, buffer);
    }

    public void InsertRange(int index, LongCollection collection)
    {
      _List.InsertRange(index, collection._List);
    }

    public long[] GetRange(int index, int count)
    {
      return _List.GetRange(index, count).ToArray();
    }

    public long Get(int index)
    {
      return _List[index];
    }

    public long[] ToArray()
    {
      return _List.ToArray();
    }
  } //Class.

  /// <summary>
  /// Same members and rules as DoubleCollection, with short elements.
  /// </summary>
  public class ShortCollection
  {
    private List<short> _List;

    /// <summary>
    /// Obtiene el número de elementos en la colección.
    /// </summary>
    public int Count { get { return _List.Count; } }

    public ShortCollection()
    {
      _List = new List<short>();
    }

    public ShortCollection(short[] buffer)
    {
      _List = new List<short>(buffer);
    }

    public void Add(short b)
    {
      _List.Add(b);
    }

    public void AddRange(short[] buffer)
    {
      _List.AddRange(buffer);
    }

    public void AddRange(ShortCollection collection)
    {
      _List.AddRange(collection._List);
    }

    public void RemoveRange(int index, int count)
    {
      _List.RemoveRange(index, count);
    }

    public void InsertRange(int index, short[] buffer)
    {
      _List.InsertRange(index, buffer);
    }

    public void InsertRange(int index, ShortCollection collection)
    {
      _List.InsertRange(index, collection._List);
    }

    public short[] GetRange(int index, int count)
    {
      return _List.GetRange(index, count).ToArray();
    }

    public short Get(int index)
    {
      return _List[index];
    }

    public short[] ToArray()
    {
      return _List.ToArray();
    }
  } //Class.
} //Namespace.
