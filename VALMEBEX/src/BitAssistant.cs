using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace VALMEBEX
{
  public class BitAssistant
  {
    #region Bits shift functions (Not carry)
    #region Private functions
    #endregion
    #region Public functions
    #region Processing
    #region Shift bits
    public static bool IsLittleEndian() { return BitConverter.IsLittleEndian; }
    // Shift functions without carry
    public static byte CastByte(int value) { return (byte)value; }
    public static int CastInteger(byte value) { return (int)value; }
    public static long CastLong(byte value) { return (long)value; }
    /// <summary>
    /// Realiza un desplazamiento hacia la izquierda de los bits del operando.
    /// 
    /// Ejemplo: El valor 13 tiene la siguiente representación binaria: 00001101.
    /// Si desplazamos los bits hacia la izquierda en 2 posiciones obtenemos: 00110100 (que equivale a decimal 52).
    /// El(Los) valor(es) de relleno introducidos desde la derecha es(son) cero.
    /// </summary>
    /// <param name="value">El primer operando.</param>
    /// <param name="count">El segundo operando. Valor(es) que se desplazarán los bits del primer operando.</param>
    /// <returns>Un Integer con el valor resultante del operador de desplazamiento.</returns>
    public static byte LeftShift(byte value, int count) { return (byte)(value << count); }
    /// <summary>
    /// The short is promoted to int before shifting, and bits past 16 are lost in the cast back.
    /// </summary>
    public static short LeftShiftShort(short value, int count) { return (short)(value << count); }
    public static int LeftShiftInteger(int value, int count) { return value << count; }
    public static long LeftShiftLong(long value, int count) { return value << count; }

    /// <summary>
    /// Realiza un desplazamiento hacia la derecha de los bits del operando.
    /// 
    /// Ejemplo: El valor 19 tiene la siguiente representación binaria: 00010011.
    /// Si desplazamos los bits hacia la derecha en 2 posiciones obtenemos: 00000100 (que equivale a decimal 4).
    /// El(Los) valor(es) de relleno introducidos desde la izquierda es(son) cero. 
    /// </summary>
    /// <param name="value">El primer operando.</param>
    /// <param name="count">El segundo operando. Valor(es) que se desplazarán los bits del primer operando.</param>
    /// <returns>Un Integer con el valor resultante del operador de desplazamiento.</returns>
    public static byte RightShift(byte value, int count) { return (byte)(value >> count); }
    /// <summary>
    /// Casting to ushort first fills from the left with zeros; -2 (0xFFFE) shifted right by 1 gives
    /// 0x7FFF, which is 32767, not -1.
    /// </summary>
    public static short RightShiftShort(short value, int count) { return (short)((ushort)value >> count); }
    /// <summary>
    /// The uint cast makes this a logical shift: -1 shifted right by 28 gives 15. C# uses only the
    /// low 5 bits of count, so a count of 32 leaves the value unchanged.
    /// </summary>
    public static int RightShiftInteger(int value, int count) { return (int)((uint)value >> count); }
    /// <summary>
    /// Logical shift over 64 bits; only the low 6 bits of count are used.
    /// </summary>
    public static long RightShiftLong(long value, int count) { return (long)((ulong)value >> count); }
    #endregion
    #region Work with sequences (Work the contain of arrays)

    #region SequencesAreEqual
    /// <summary>
    /// Retorna un valor indicando si dos arrays tienen contenido idéntico. 
    /// El método NO es resistente a ataques de análisis de tiempo, es decir, un Timing Attack podría revelar información sobre
    /// ciertos datos en las posiciones 1 y 2 por el tiempo que el método tarda en retornar una respuesta.
    /// </summary>
    /// <param name="array1">Un array de bytes.</param>
    /// <param name="array2">Un segundo array de bytes.</param>
    /// <returns>Un valor booleano que indica si los arrays tienen contenido idéntico.</returns>
    public static bool SequencesAreEqual(byte[] array1, byte[] array2)
    {
      if(array1 == null && array2 == null) return true;
      if(array1 == null || array2 == null) return false;
      if(array1.Length != array2.Length) return false;

      for(var i = 0; i < array1.Length; ++i)
      {
        if(array1[i] != array2[i]) return false;
      }

      return true;
    }

    /// <summary>
    /// Retorna un valor indicando si dos arrays tienen contenido idéntico. 
    /// El método NO es resistente a ataques de análisis de tiempo, es decir, un Timing Attack podría revelar información sobre
    /// ciertos datos en las posiciones 1 y 2 por el tiempo que el método tarda en retornar una respuesta.
    /// </summary>
    /// <param name="array1">Un array de bytes.</param>
    /// <param name="offset1">Desplazamiento en bytes del primer array.</param>
    /// <param name="array2">Un segundo array de bytes.</param>
    /// <param name="offset2">Desplazamiento en bytes del segundo array.</param>
    /// <param name="length">Longitud en bytes a comparar.</param>
    /// <returns>Un valor booleano que indica si los arrays tienen contenido idéntico.</returns>
    public static bool SequencesAreEqual(byte[] array1, int offset1, byte[] array2, int offset2, int length)
    {
      if(array1 == null && array2 == null) return true;
      if(array1 == null || array2 == null) return false;
      // A range running past either array returns false instead of throwing.
      if(array1.Length < (offset1 + length) || array2.Length < (offset2 + length)) return false;

      for(var i = 0; i < length; ++i)
      {
        if(array1[offset1 + i] != array2[offset2 + i]) return false;
      }

      return true;
    } 
    #endregion

    /// <summary>
    /// Retorna un valor indicando si dos arrays tienen contenido idéntico. 
    /// El método SI es resistente a ataques de análisis de tiempo, es decir, un Timing Attack NO reveará información 
    /// por el tiempo que le lleva al método retornar una respuesta.
    /// </summary>
    /// <param name="array1">Un array de bytes.</param>
    /// <param name="array2">Un segundo array de bytes.</param>
    /// <returns>Un valor booleano que indica si los arrays tienen contenido idéntico.</returns>
    public static bool SequencesAreEqualConstantTime(byte[] array1, byte[] array2)  // Constant time or constant comparison
    {
      // Two null arrays count as equal, and a null against a non-null array does not.
      if(array1 == null && array2 == null) return true;
      if(array1 == null || array2 == null) return false;
      // A length mismatch returns right away, so the timing does reveal whether the lengths
      // differ.
      if(array1.Length != array2.Length) return false;

      bool result = true;

      // Walks every byte even after a mismatch, so the loop time depends only on the length.
      for(var i = 0; i < array1.Length; ++i)
      {
        if(array1[i] != array2[i]) result = false;
      }

      return result;
    } 

    /// <summary>
    /// Retorna un valor indicando si dos arrays tienen contenido idéntico. 
    /// El método SI es resistente a ataques de análisis de tiempo, es decir, un Timing Attack NO reveará información 
    /// por el tiempo que le lleva al método retornar una respuesta.
    /// </summary>
    /// <param name="array1">Un array de bytes.</param>
    /// <param name="offset1">Desplazamiento en bytes del primer array.</param>
    /// <param name="array2">Un segundo array de bytes.</param>
    /// <param name="offset2">Desplazamiento en bytes del segundo array.</param>
    /// <param name="length">Longitud en bytes a comparar.</param>
    /// <returns>Un valor booleano que indica si los arrays tienen contenido idéntico.</returns>
    public static bool SequencesAreEqualConstantTime(byte[] array1, int offset1, byte[] array2, int offset2, int length) // Constant time or constant comparison
    {
      if(array1 == null && array2 == null) return true;
      if(array1 == null || array2 == null) return false;
      if(array1.Length < (offset1 + length) || array2.Length < (offset2 + length)) return false;

      bool result = true;


      for(var i = 0; i < length; ++i)
      {
        if(array1[offset1 + i] != array2[offset2 + i]) result = false;
      }

      return result;
    }

    /// <summary>
    /// Copies from offset to the end; an offset equal to Length gives an empty array.
    /// </summary>
    public static byte[] SubArray(byte[] array, int offset) { return SubArray(array, offset, array.Length - offset); }
    public static byte[] SubArray(byte[] array, int offset, int count) 
    {
        byte[] result = new byte[count];
        // Buffer.BlockCopy works in bytes and throws if the range runs past the source.
        Copy(array, offset, result, 0, count);

        return result;
    }
    public static void Reverse(byte[] array) { Array.Reverse(array); }
    public static void Copy(byte[] source, int sourceIndex, byte[] destination, int destinationIndex, int length) { Buffer.BlockCopy(source, sourceIndex, destination, destinationIndex, length); }
    public static void CopyFloats(float[] source, int sourceIndex, float[] destination, int destinationIndex, int length) { Array.Copy(source, sourceIndex, destination, destinationIndex, length); }
    public static void Set(byte[] array, int index, int length, byte value)
    {
      // Zero is filled through Array.Clear; other values use the loop.
      if(value == 0) 
      { 
        Array.Clear(array, index, length);
        return;
      }

      for(int i = index; i < (index + length); ++i) array[i] = value;
    }

    public static string GetHexString(byte[] array) { return GetHexString(array, 0, array.Length); }
    public static string GetHexString(byte[] array, int offset, int length)
    {
      System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(length * 2);

      for(int i = offset; i < (offset + length); ++i)
      {
        // Two lowercase hex digits per byte, so { 0x0A, 0xFF } gives "0aff".
        stringBuilder.Append(array[i].ToString("x2"));
      }

      return stringBuilder.ToString();
    }

    public static byte[] GetHexBytes(string s)
    {
      // Input of odd length returns an empty array rather than throwing; Convert.ToByte throws on
      // non-hex characters.
      if(s.Length % 2 == 0)
      {
        byte[] array = new byte[s.Length / 2];
        int i = 0, j = 0;

        while(i < array.Length)
        {
          array[i] = Convert.ToByte(s.Substring(j, 2), 16);
          ++i; j += 2;
        }

        return array;
      }
      return new byte[] { };
    }

    public static string GetBinaryString(byte[] array) { return GetBinaryString(array, 0, array.Length); }
    public static string GetBinaryString(byte[] array, int offset, int length)
    {
      System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(length * 8);

      for(int i = offset; i < (offset + length); ++i)
      {
        // Padded to 8 digits per byte, so 5 becomes "00000101".
        stringBuilder.Append(Convert.ToString(array[i], 2).PadLeft(8, '0'));
      }

      return stringBuilder.ToString();
    }

    public static byte[] GetBinaryBytes(string s)
    {
      // A length that is not a multiple of 8 returns an empty array.
      if(s.Length % 8 == 0)
      {
        byte[] array = new byte[s.Length / 8];
        int i = 0, j = 0;

        while(i < array.Length)
        {
          array[i] = Convert.ToByte(s.Substring(j, 8), 2);
          ++i; j += 8;
        }

        return array;
      }
      return new byte[] { };
    }
    #endregion

    #region Cast functions
    public static byte[] GetFloatBytesNetwork(float value)
    {
      byte[] result = BitConverter.GetBytes(value);
      // Reverses the bytes whatever the platform, so this gives network (big-endian) order only
      // when BitConverter.IsLittleEndian is true.
      Reverse(result);

      return result;
    }
    public static byte[] GetDoubleBytesNetwork(double value)
    {
      byte[] result = BitConverter.GetBytes(value);
      Reverse(result);

      return result;
    }
    /// <summary>
    /// The false argument passed to Binary selects the byte order used for network output.
    /// </summary>
    public static byte[] GetShortBytesNetwork(short value) { return Binary.ToBytes16((int)value, false); }
    public static byte[] GetShortBytesFromIntegerNetwork(int value) { return Binary.ToBytes16(value, false); }
    public static byte[] GetIntegerBytesNetwork(int value) { return Binary.ToBytes32(value, false); }
    public static byte[] GetIntegerBytesFromLongNetwork(long value) { return Binary.ToBytes32(value, false); }
    public static byte[] GetLongBytesNetwork(long value) { return Binary.ToBytes64(value, false); }

    public static float ToFloatNetwork(byte[] value, int startIndex)
    {
      // Reverses a copy of the 4 bytes at startIndex, so the caller's array is left as it is.
      value = SubArray(value, startIndex, 4);
      Reverse(value);
      return BitConverter.ToSingle(value, 0);
    }
    public static double ToDoubleNetwork(byte[] value, int startIndex)
    {
      // Same on a copy of the 8 bytes at startIndex.
      value = SubArray(value, startIndex, 8);
      Reverse(value);
      return BitConverter.ToDouble(value, 0);
    }
    public static short ToShortNetwork(byte[] value, int startIndex) { return (short)Binary.FromBytes16(value, startIndex, false); }
    public static int ToIntegerFromShortNetwork(byte[] value, int startIndex) { return Binary.FromBytes16(value, startIndex, false); }
    public static int ToIntegerNetwork(byte[] value, int startIndex) { return (int)Binary.FromBytes32(value, startIndex, false); }
    public static long ToLongFromIntegerNetwork(byte[] value, int startIndex) { return Binary.FromBytes32(value, startIndex, false); }
    public static long ToLongNetwork(byte[] value, int startIndex) { return Binary.FromBytes64(value, startIndex, false); }
    #endregion
    #endregion
    #endregion
    #endregion
  }
}
