/*
 * Encodes and decodes fixed-width integers of 1 to 8 bytes, and length-prefixed byte blocks,
 * against three kinds of target: a raw byte array at a caller-given offset, a ByteCollection, and
 * a ByteInputStream or ByteOutputStream. Every multi-byte conversion goes to Binary with false as
 * its last argument, so all three targets share whatever byte order Binary uses for that flag. The
 * array and collection readers take an offset, and their out overloads return the index just past
 * what they consumed, so calls can be chained. The stream methods take no offset and rely on the
 * stream's own position. Opaque methods write or read a length prefix of the given width, followed
 * by that many bytes.
 */
namespace VALMEBEX
{
using System;

/// <summary>
/// Generic values
/// </summary>
public class NetworkBuffer
{
	/// <summary>
	/// The byte cast keeps only the low 8 bits of the value, so in an unchecked context 300 is
	/// written as 44 and -1 as 255.
	/// </summary>
	public static byte[] ToBytes8(int value)
	{
		return new byte[] { (byte) value };
	}
	
	/// <summary>
	/// The wider encoders only forward to Binary, so the value range they accept and the array they
	/// return are whatever Binary produces for that width.
	/// </summary>
	public static byte[] ToBytes16(int value)
	{
		return Binary.ToBytes16(value, false);
	}
	
	public static byte[] ToBytes24(int value)
	{
		return Binary.ToBytes24(value, false);
	}
	
	public static byte[] ToBytes32(long value)
	{
		return Binary.ToBytes32(value, false);
	}
	
	public static byte[] ToBytes40(long value)
	{
		return Binary.ToBytes40(value, false);
	}
	
	public static byte[] ToBytes48(long value)
	{
		return Binary.ToBytes48(value, false);
	}
	
	public static byte[] ToBytes56(long value)
	{
		return Binary.ToBytes56(value, false);
	}
	
	public static byte[] ToBytes64(long value)
	{
		return Binary.ToBytes64(value, false);
	}
	
	/// <summary>
	/// Builds a zeroed array of length bytes and right-aligns count bytes from data into its tail.
	/// With length 4, count 2 and offset 5, data[5] and data[6] land at value[2] and value[3]. A
	/// count larger than length makes the target index negative.
	/// </summary>
	static byte[] GetValueFromData(byte[] data, int length, int offset, int count)
	{
		byte[] value = new byte[length];
		for (int i = 0;i < length;i++) value[i] = 0;
		for (int j = 0;j < count;j++) value[length - count + j] = data[offset + j];
		return value;
	}
	
	/// <summary>
	/// Unlike GetValueFromData, this fills the array from the front, and the remaining length minus
	/// count bytes stay zero at the tail.
	/// </summary>
	static byte[] GetValueFromBuffer(ByteCollection buffer, int length, int offset, int count)
	{
		byte[] value = new byte[length];
		for (int i = 0;i < length;i++) value[i] = 0;
		// Reads byte by byte from the collection, so offset + count must lie within it. The bytes
		// go to the head of the array, where the readers decode them.
		for (int j = 0;j < count;j++) value[j] = buffer.Get(offset + j);
		return value;
	}
	
	/// <summary>
	/// The stream's bytes land at the head of the array, where the readers decode them.
	/// </summary>
	static byte[] GetValueFromStream(ByteInputStream stream, int length, int count)
	{
		byte[] value = new byte[length];
		for (int j = 0;j < length;j++) value[j] = 0;
		// Asks the stream for exactly count bytes into the front of the array. Any shorter result
		// throws instead of yielding a partial value, including a stream that has ended, so a
		// 4-byte read that gets only 3 bytes fails.
		int read = stream.Read(value, 0, count);
		if (read != count) throw new Exception("Cannot read value beyond end of stream.");
		return value;
	}
	
	/// <summary>
	/// The 32 and 64 forms differ only in the size of the zeroed array they build: 4 bytes or 8
	/// bytes.
	/// </summary>
	static byte[] GetValue32FromData(byte[] data, int offset, int count)
	{
		return GetValueFromData(data, 4, offset, count);
	}
	
	static byte[] GetValue64FromData(byte[] data, int offset, int count)
	{
		return GetValueFromData(data, 8, offset, count);
	}
	
	/// <summary>
	/// Readers of 2 or 3 bytes use the 4-byte scratch array, and readers of 4 to 8 bytes use the
	/// 8-byte one, so count never exceeds the array length.
	/// </summary>
	static byte[] GetValue32FromBuffer(ByteCollection buffer, int offset, int count)
	{
		return GetValueFromBuffer(buffer, 4, offset, count);
	}
	
	static byte[] GetValue64FromBuffer(ByteCollection buffer, int offset, int count)
	{
		return GetValueFromBuffer(buffer, 8, offset, count);
	}
	
	/// <summary>
	/// Same split as the buffer wrappers, so every fixed-width stream reader asks for exactly its
	/// own width.
	/// </summary>
	static byte[] GetValue32FromStream(ByteInputStream stream, int count)
	{
		return GetValueFromStream(stream, 4, count);
	}
	
	static byte[] GetValue64FromStream(ByteInputStream stream, int count)
	{
		return GetValueFromStream(stream, 8, count);
	}
	
	/// <summary>
	/// A byte is unsigned, so the result is always 0 to 255; an offset outside the array throws
	/// IndexOutOfRangeException.
	/// </summary>
	public static int FromData8(byte[] data, int offset)
	{
		return data[offset];
	}
	
	/// <summary>
	/// Passes the caller's array and offset straight to Binary with no scratch copy, unlike the
	/// buffer and stream readers.
	/// </summary>
	public static int FromData16(byte[] data, int offset)
	{
		return Binary.FromBytes16(data, offset, false);
	}
	
	public static int FromData24(byte[] data, int offset)
	{
		return Binary.FromBytes24(data, offset, false);
	}
	
	public static long FromData32(byte[] data, int offset)
	{
		return Binary.FromBytes32(data, offset, false);
	}
	
	public static long FromData40(byte[] data, int offset)
	{
		return Binary.FromBytes40(data, offset, false);
	}
	
	public static long FromData48(byte[] data, int offset)
	{
		return Binary.FromBytes48(data, offset, false);
	}
	
	public static long FromData56(byte[] data, int offset)
	{
		return Binary.FromBytes56(data, offset, false);
	}
	
	public static long FromData64(byte[] data, int offset)
	{
		return Binary.FromBytes64(data, offset, false);
	}
	
	/// <summary>
	/// Returns the collection's single element at offset as an int.
	/// </summary>
	public static int FromBuffer8(ByteCollection buffer, int offset)
	{
		return buffer.Get(offset);
	}
	
	/// <summary>
	/// Copies 2 bytes from the collection into the front of a zeroed 4-byte array, then decodes
	/// from index 0, so Binary always works on a plain byte array rather than on the collection.
	/// </summary>
	public static int FromBuffer16(ByteCollection buffer, int offset)
	{
		return Binary.FromBytes16(GetValue32FromBuffer(buffer, offset, 2), 0, false);
	}
	
	public static int FromBuffer24(ByteCollection buffer, int offset)
	{
		return Binary.FromBytes24(GetValue32FromBuffer(buffer, offset, 3), 0, false);
	}
	
	/// <summary>
	/// From 32 bits up the scratch array has 8 bytes. For a 32-bit read, indices 0 to 3 hold the
	/// collection's bytes and 4 to 7 stay zero.
	/// </summary>
	public static long FromBuffer32(ByteCollection buffer, int offset)
	{
		return Binary.FromBytes32(GetValue64FromBuffer(buffer, offset, 4), 0, false);
	}
	
	public static long FromBuffer40(ByteCollection buffer, int offset)
	{
		return Binary.FromBytes40(GetValue64FromBuffer(buffer, offset, 5), 0, false);
	}
	
	public static long FromBuffer48(ByteCollection buffer, int offset)
	{
		return Binary.FromBytes48(GetValue64FromBuffer(buffer, offset, 6), 0, false);
	}
	
	public static long FromBuffer56(ByteCollection buffer, int offset)
	{
		return Binary.FromBytes56(GetValue64FromBuffer(buffer, offset, 7), 0, false);
	}
	
	public static long FromBuffer64(ByteCollection buffer, int offset)
	{
		return Binary.FromBytes64(GetValue64FromBuffer(buffer, offset, 8), 0, false);
	}
	
	/// <summary>
	/// Returns the stream's single-byte Read result unchanged; ReadStreamOpaque8 treats a negative
	/// result as no value.
	/// </summary>
	public static int FromStream8(ByteInputStream stream)
	{
		return stream.Read();
	}
	
	/// <summary>
	/// Needs exactly 2 bytes from the stream, or GetValueFromStream throws.
	/// </summary>
	public static int FromStream16(ByteInputStream stream)
	{
		return Binary.FromBytes16(GetValue32FromStream(stream, 2), 0, false);
	}
	
	public static int FromStream24(ByteInputStream stream)
	{
		return Binary.FromBytes24(GetValue32FromStream(stream, 3), 0, false);
	}
	
	public static long FromStream32(ByteInputStream stream)
	{
		return Binary.FromBytes32(GetValue64FromStream(stream, 4), 0, false);
	}
	
	public static long FromStream40(ByteInputStream stream)
	{
		return Binary.FromBytes40(GetValue64FromStream(stream, 5), 0, false);
	}
	
	public static long FromStream48(ByteInputStream stream)
	{
		return Binary.FromBytes48(GetValue64FromStream(stream, 6), 0, false);
	}
	
	public static long FromStream56(ByteInputStream stream)
	{
		return Binary.FromBytes56(GetValue64FromStream(stream, 7), 0, false);
	}
	
	public static long FromStream64(ByteInputStream stream)
	{
		return Binary.FromBytes64(GetValue64FromStream(stream, 8), 0, false);
	}
	
	// Write
	
	public static void WriteData(byte[] value, byte[] data, int offset, out int offsetPlus)
	{
		// Copies all of value into data starting at offset, so data must have value.Length bytes
		// of room there. offsetPlus is the index just past the copy: a 4-byte value written at
		// offset 10 gives 14, ready to use as the next write's offset.
		BitAssistant.Copy(value, 0, data, offset, value.Length);
		offsetPlus = offset + value.Length;
	}
	
	/// <summary>
	/// Each fixed-width writer encodes with the matching ToBytes method and places the result
	/// through WriteData, so offsetPlus grows by the length of that encoding.
	/// </summary>
	public static void WriteData8(int value, byte[] data, int offset, out int offsetPlus)
	{
		WriteData(ToBytes8(value), data, offset, out offsetPlus);
	}
	
	public static void WriteData16(int value, byte[] data, int offset, out int offsetPlus)
	{
		WriteData(ToBytes16(value), data, offset, out offsetPlus);
	}
	
	public static void WriteData24(int value, byte[] data, int offset, out int offsetPlus)
	{
		WriteData(ToBytes24(value), data, offset, out offsetPlus);
	}
	
	public static void WriteData32(long value, byte[] data, int offset, out int offsetPlus)
	{
		WriteData(ToBytes32(value), data, offset, out offsetPlus);
	}
	
	public static void WriteData40(long value, byte[] data, int offset, out int offsetPlus)
	{
		WriteData(ToBytes40(value), data, offset, out offsetPlus);
	}
	
	public static void WriteData48(long value, byte[] data, int offset, out int offsetPlus)
	{
		WriteData(ToBytes48(value), data, offset, out offsetPlus);
	}
	
	public static void WriteData56(long value, byte[] data, int offset, out int offsetPlus)
	{
		WriteData(ToBytes56(value), data, offset, out offsetPlus);
	}
	
	public static void WriteData64(long value, byte[] data, int offset, out int offsetPlus)
	{
		WriteData(ToBytes64(value), data, offset, out offsetPlus);
	}
	
	/// <summary>
	/// Writes the value's length as a prefix, then the bytes right after it, because the prefix
	/// write's offsetPlus becomes the body's offset. A 3-byte value written at offset 0 fills
	/// indices 0 to 3 and returns offsetPlus 4. A length over 255 is cut to its low byte by
	/// ToBytes8, but all of the bytes are still copied.
	/// </summary>
	public static void WriteDataOpaque8(byte[] value, byte[] data, int offset, out int offsetPlus)
	{
		WriteData8(value.Length, data, offset, out offsetPlus);
		WriteData(value, data, offsetPlus, out offsetPlus);
	}
	
	/// <summary>
	/// Same layout with a wider prefix: offsetPlus ends at offset plus the length of the encoded
	/// prefix plus value.Length.
	/// </summary>
	public static void WriteDataOpaque16(byte[] value, byte[] data, int offset, out int offsetPlus)
	{
		WriteData16(value.Length, data, offset, out offsetPlus);
		WriteData(value, data, offsetPlus, out offsetPlus);
	}
	
	public static void WriteDataOpaque24(byte[] value, byte[] data, int offset, out int offsetPlus)
	{
		WriteData24(value.Length, data, offset, out offsetPlus);
		WriteData(value, data, offsetPlus, out offsetPlus);
	}
	
	/// <summary>
	/// From this width up, the int length is widened to long for the prefix; the body is copied the
	/// same way.
	/// </summary>
	public static void WriteDataOpaque32(byte[] value, byte[] data, int offset, out int offsetPlus)
	{
		WriteData32(value.Length, data, offset, out offsetPlus);
		WriteData(value, data, offsetPlus, out offsetPlus);
	}
	
	public static void WriteDataOpaque40(byte[] value, byte[] data, int offset, out int offsetPlus)
	{
		WriteData40(value.Length, data, offset, out offsetPlus);
		WriteData(value, data, offsetPlus, out offsetPlus);
	}
	
	public static void WriteDataOpaque48(byte[] value, byte[] data, int offset, out int offsetPlus)
	{
		WriteData48(value.Length, data, offset, out offsetPlus);
		WriteData(value, data, offsetPlus, out offsetPlus);
	}
	
	public static void WriteDataOpaque56(byte[] value, byte[] data, int offset, out int offsetPlus)
	{
		WriteData56(value.Length, data, offset, out offsetPlus);
		WriteData(value, data, offsetPlus, out offsetPlus);
	}
	
	public static void WriteDataOpaque64(byte[] value, byte[] data, int offset, out int offsetPlus)
	{
		WriteData64(value.Length, data, offset, out offsetPlus);
		WriteData(value, data, offsetPlus, out offsetPlus);
	}
	
	/// <summary>
	/// Overloads without out discard the advanced offset, so they suit a single write at a known
	/// position rather than chained writes.
	/// </summary>
	public static void WriteData(byte[] value, byte[] data, int offset)
	{
		int offsetPlus = 0;
		WriteData(value, data, offset, out offsetPlus);
	}
	
	public static void WriteData8(int value, byte[] data, int offset)
	{
		int offsetPlus = 0;
		WriteData8(value, data, offset, out offsetPlus);
	}
	
	public static void WriteData16(int value, byte[] data, int offset)
	{
		int offsetPlus = 0;
		WriteData16(value, data, offset, out offsetPlus);
	}
	
	public static void WriteData24(int value, byte[] data, int offset)
	{
		int offsetPlus = 0;
		WriteData24(value, data, offset, out offsetPlus);
	}
	
	public static void WriteData32(long value, byte[] data, int offset)
	{
		int offsetPlus = 0;
		WriteData32(value, data, offset, out offsetPlus);
	}
	
	public static void WriteData40(long value, byte[] data, int offset)
	{
		int offsetPlus = 0;
		WriteData40(value, data, offset, out offsetPlus);
	}
	
	public static void WriteData48(long value, byte[] data, int offset)
	{
		int offsetPlus = 0;
		WriteData48(value, data, offset, out offsetPlus);
	}
	
	public static void WriteData56(long value, byte[] data, int offset)
	{
		int offsetPlus = 0;
		WriteData56(value, data, offset, out offsetPlus);
	}
	
	public static void WriteData64(long value, byte[] data, int offset)
	{
		int offsetPlus = 0;
		WriteData64(value, data, offset, out offsetPlus);
	}
	
	public static void WriteDataOpaque8(byte[] value, byte[] data, int offset)
	{
		int offsetPlus = 0;
		WriteDataOpaque8(value, data, offset, out offsetPlus);
	}
	
	public static void WriteDataOpaque16(byte[] value, byte[] data, int offset)
	{
		int offsetPlus = 0;
		WriteDataOpaque16(value, data, offset, out offsetPlus);
	}
	
	public static void WriteDataOpaque24(byte[] value, byte[] data, int offset)
	{
		int offsetPlus = 0;
		WriteDataOpaque24(value, data, offset, out offsetPlus);
	}
	
	public static void WriteDataOpaque32(byte[] value, byte[] data, int offset)
	{
		int offsetPlus = 0;
		WriteDataOpaque32(value, data, offset, out offsetPlus);
	}
	
	public static void WriteDataOpaque40(byte[] value, byte[] data, int offset)
	{
		int offsetPlus = 0;
		WriteDataOpaque40(value, data, offset, out offsetPlus);
	}
	
	public static void WriteDataOpaque48(byte[] value, byte[] data, int offset)
	{
		int offsetPlus = 0;
		WriteDataOpaque48(value, data, offset, out offsetPlus);
	}
	
	public static void WriteDataOpaque56(byte[] value, byte[] data, int offset)
	{
		int offsetPlus = 0;
		WriteDataOpaque56(value, data, offset, out offsetPlus);
	}
	
	public static void WriteDataOpaque64(byte[] value, byte[] data, int offset)
	{
		int offsetPlus = 0;
		WriteDataOpaque64(value, data, offset, out offsetPlus);
	}
	
	/// <summary>
	/// Appends through AddRange and takes no offset, so successive writes follow one another in the
	/// collection in call order.
	/// </summary>
	public static void WriteBuffer(byte[] value, ByteCollection buffer)
	{
		buffer.AddRange(value);
	}
	
	public static void WriteBuffer8(int value, ByteCollection buffer)
	{
		WriteBuffer(ToBytes8(value), buffer);
	}
	
	public static void WriteBuffer16(int value, ByteCollection buffer)
	{
		WriteBuffer(ToBytes16(value), buffer);
	}
	
	public static void WriteBuffer24(int value, ByteCollection buffer)
	{
		WriteBuffer(ToBytes24(value), buffer);
	}
	
	public static void WriteBuffer32(long value, ByteCollection buffer)
	{
		WriteBuffer(ToBytes32(value), buffer);
	}
	
	public static void WriteBuffer40(long value, ByteCollection buffer)
	{
		WriteBuffer(ToBytes40(value), buffer);
	}
	
	public static void WriteBuffer48(long value, ByteCollection buffer)
	{
		WriteBuffer(ToBytes48(value), buffer);
	}
	
	public static void WriteBuffer56(long value, ByteCollection buffer)
	{
		WriteBuffer(ToBytes56(value), buffer);
	}
	
	public static void WriteBuffer64(long value, ByteCollection buffer)
	{
		WriteBuffer(ToBytes64(value), buffer);
	}
	
	/// <summary>
	/// Prefix and body are two separate appends. The length goes first, so a reader can take it
	/// before the body.
	/// </summary>
	public static void WriteBufferOpaque8(byte[] value, ByteCollection buffer)
	{
		WriteBuffer8(value.Length, buffer);
		WriteBuffer(value, buffer);
	}
	
	public static void WriteBufferOpaque16(byte[] value, ByteCollection buffer)
	{
		WriteBuffer16(value.Length, buffer);
		WriteBuffer(value, buffer);
	}
	
	public static void WriteBufferOpaque24(byte[] value, ByteCollection buffer)
	{
		WriteBuffer24(value.Length, buffer);
		WriteBuffer(value, buffer);
	}
	
	public static void WriteBufferOpaque32(byte[] value, ByteCollection buffer)
	{
		WriteBuffer32(value.Length, buffer);
		WriteBuffer(value, buffer);
	}
	
	public static void WriteBufferOpaque40(byte[] value, ByteCollection buffer)
	{
		WriteBuffer40(value.Length, buffer);
		WriteBuffer(value, buffer);
	}
	
	public static void WriteBufferOpaque48(byte[] value, ByteCollection buffer)
	{
		WriteBuffer48(value.Length, buffer);
		WriteBuffer(value, buffer);
	}
	
	public static void WriteBufferOpaque56(byte[] value, ByteCollection buffer)
	{
		WriteBuffer56(value.Length, buffer);
		WriteBuffer(value, buffer);
	}
	
	public static void WriteBufferOpaque64(byte[] value, ByteCollection buffer)
	{
		WriteBuffer64(value.Length, buffer);
		WriteBuffer(value, buffer);
	}
	
	/// <summary>
	/// Hands the bytes to the stream's WriteBuffer, so the stream rather than the caller decides
	/// where they go.
	/// </summary>
	public static void WriteStream(byte[] value, ByteOutputStream stream)
	{
		stream.WriteBuffer(value);
	}
	
	public static void WriteStream8(int value, ByteOutputStream stream)
	{
		WriteStream(ToBytes8(value), stream);
	}
	
	public static void WriteStream16(int value, ByteOutputStream stream)
	{
		WriteStream(ToBytes16(value), stream);
	}
	
	public static void WriteStream24(int value, ByteOutputStream stream)
	{
		WriteStream(ToBytes24(value), stream);
	}
	
	public static void WriteStream32(long value, ByteOutputStream stream)
	{
		WriteStream(ToBytes32(value), stream);
	}
	
	public static void WriteStream40(long value, ByteOutputStream stream)
	{
		WriteStream(ToBytes40(value), stream);
	}
	
	public static void WriteStream48(long value, ByteOutputStream stream)
	{
		WriteStream(ToBytes48(value), stream);
	}
	
	public static void WriteStream56(long value, ByteOutputStream stream)
	{
		WriteStream(ToBytes56(value), stream);
	}
	
	public static void WriteStream64(long value, ByteOutputStream stream)
	{
		WriteStream(ToBytes64(value), stream);
	}
	
	/// <summary>
	/// As with the array and collection forms, a body longer than 255 bytes gets a prefix cut to
	/// its low byte, while the whole body is still written.
	/// </summary>
	public static void WriteStreamOpaque8(byte[] value, ByteOutputStream stream)
	{
		WriteStream8(value.Length, stream);
		WriteStream(value, stream);
	}
	
	public static void WriteStreamOpaque16(byte[] value, ByteOutputStream stream)
	{
		WriteStream16(value.Length, stream);
		WriteStream(value, stream);
	}
	
	public static void WriteStreamOpaque24(byte[] value, ByteOutputStream stream)
	{
		WriteStream24(value.Length, stream);
		WriteStream(value, stream);
	}
	
	public static void WriteStreamOpaque32(byte[] value, ByteOutputStream stream)
	{
		WriteStream32(value.Length, stream);
		WriteStream(value, stream);
	}
	
	public static void WriteStreamOpaque40(byte[] value, ByteOutputStream stream)
	{
		WriteStream40(value.Length, stream);
		WriteStream(value, stream);
	}
	
	public static void WriteStreamOpaque48(byte[] value, ByteOutputStream stream)
	{
		WriteStream48(value.Length, stream);
		WriteStream(value, stream);
	}
	
	public static void WriteStreamOpaque56(byte[] value, ByteOutputStream stream)
	{
		WriteStream56(value.Length, stream);
		WriteStream(value, stream);
	}
	
	public static void WriteStreamOpaque64(byte[] value, ByteOutputStream stream)
	{
		WriteStream64(value.Length, stream);
		WriteStream(value, stream);
	}
	
	// Read
	
	public static byte[] ReadData(int length, byte[] data, int offset, out int offsetPlus)
	{
		// offsetPlus is offset + length whatever SubArray returns. The opaque readers pass a
		// length read from the data itself, so that prefix decides the span that is taken.
		offsetPlus = offset + length;
		return BitAssistant.SubArray(data, offset, length);
	}
	
	/// <summary>
	/// Each fixed-width reader sets offsetPlus to offset plus its width, from 1 to 8 bytes, and
	/// decodes through the matching FromData method.
	/// </summary>
	public static int ReadData8(byte[] data, int offset, out int offsetPlus)
	{
		offsetPlus = offset + 1;
		return FromData8(data, offset);
	}
	
	public static int ReadData16(byte[] data, int offset, out int offsetPlus)
	{
		offsetPlus = offset + 2;
		return FromData16(data, offset);
	}
	
	public static int ReadData24(byte[] data, int offset, out int offsetPlus)
	{
		offsetPlus = offset + 3;
		return FromData24(data, offset);
	}
	
	public static long ReadData32(byte[] data, int offset, out int offsetPlus)
	{
		offsetPlus = offset + 4;
		return FromData32(data, offset);
	}
	
	public static long ReadData40(byte[] data, int offset, out int offsetPlus)
	{
		offsetPlus = offset + 5;
		return FromData40(data, offset);
	}
	
	public static long ReadData48(byte[] data, int offset, out int offsetPlus)
	{
		offsetPlus = offset + 6;
		return FromData48(data, offset);
	}
	
	public static long ReadData56(byte[] data, int offset, out int offsetPlus)
	{
		offsetPlus = offset + 7;
		return FromData56(data, offset);
	}
	
	public static long ReadData64(byte[] data, int offset, out int offsetPlus)
	{
		offsetPlus = offset + 8;
		return FromData64(data, offset);
	}
	
	/// <summary>
	/// Reads the length, then that many bytes right after it. With the data 3, x, y, z at offset 0,
	/// the length is 3 and offsetPlus becomes 1; then indices 1 to 3 are returned and offsetPlus
	/// ends at 4. A prefix of 0 takes a zero-length span.
	/// </summary>
	public static byte[] ReadDataOpaque8(byte[] data, int offset, out int offsetPlus)
	{
		int length = ReadData8(data, offset, out offsetPlus);
		return ReadData(length, data, offsetPlus, out offsetPlus);
	}
	
	public static byte[] ReadDataOpaque16(byte[] data, int offset, out int offsetPlus)
	{
		int length = ReadData16(data, offset, out offsetPlus);
		return ReadData(length, data, offsetPlus, out offsetPlus);
	}
	
	public static byte[] ReadDataOpaque24(byte[] data, int offset, out int offsetPlus)
	{
		int length = ReadData24(data, offset, out offsetPlus);
		return ReadData(length, data, offsetPlus, out offsetPlus);
	}
	
	/// <summary>
	/// The 32-bit length comes back as a long and is cast to int. In an unchecked context a value
	/// above int.MaxValue wraps to a negative length before it reaches ReadData.
	/// </summary>
	public static byte[] ReadDataOpaque32(byte[] data, int offset, out int offsetPlus)
	{
		int length = (int) ReadData32(data, offset, out offsetPlus);
		return ReadData(length, data, offsetPlus, out offsetPlus);
	}
	
	/// <summary>
	/// Offsetless overloads read at a fixed position and drop the cursor.
	/// </summary>
	public static byte[] ReadData(int length, byte[] data, int offset)
	{
		int offsetPlus = 0;
		return ReadData(length, data, offset, out offsetPlus);
	}
	
	public static int ReadData8(byte[] data, int offset)
	{
		int offsetPlus = 0;
		return ReadData8(data, offset, out offsetPlus);
	}
	
	public static int ReadData16(byte[] data, int offset)
	{
		int offsetPlus = 0;
		return ReadData16(data, offset, out offsetPlus);
	}
	
	public static int ReadData24(byte[] data, int offset)
	{
		int offsetPlus = 0;
		return ReadData24(data, offset, out offsetPlus);
	}
	
	public static long ReadData32(byte[] data, int offset)
	{
		int offsetPlus = 0;
		return ReadData32(data, offset, out offsetPlus);
	}

	public static long ReadData40(byte[] data, int offset)
	{
		int offsetPlus = 0;
		return ReadData40(data, offset, out offsetPlus);
	}
	
	public static long ReadData48(byte[] data, int offset)
	{
		int offsetPlus = 0;
		return ReadData48(data, offset, out offsetPlus);
	}
	
	public static long ReadData56(byte[] data, int offset)
	{
		int offsetPlus = 0;
		return ReadData56(data, offset, out offsetPlus);
	}
	
	public static long ReadData64(byte[] data, int offset)
	{
		int offsetPlus = 0;
		return ReadData64(data, offset, out offsetPlus);
	}
	
	public static byte[] ReadDataOpaque8(byte[] data, int offset)
	{
		int offsetPlus = 0;
		return ReadDataOpaque8(data, offset, out offsetPlus);
	}
	
	public static byte[] ReadDataOpaque16(byte[] data, int offset)
	{
		int offsetPlus = 0;
		return ReadDataOpaque16(data, offset, out offsetPlus);
	}
	
	public static byte[] ReadDataOpaque24(byte[] data, int offset)
	{
		int offsetPlus = 0;
		return ReadDataOpaque24(data, offset, out offsetPlus);
	}
	
	public static byte[] ReadDataOpaque32(byte[] data, int offset)
	{
		int offsetPlus = 0;
		return ReadDataOpaque32(data, offset, out offsetPlus);
	}
	
	/// <summary>
	/// Same cursor rule as ReadData, with the span taken through the collection's GetRange.
	/// </summary>
	public static byte[] ReadBuffer(int length, ByteCollection buffer, int offset, out int offsetPlus)
	{
		offsetPlus = offset + length;
		return buffer.GetRange(offset, length);
	}
	
	/// <summary>
	/// Buffer readers mirror the data readers: offsetPlus advances by the width, and the value is
	/// decoded from a zero-padded scratch copy.
	/// </summary>
	public static int ReadBuffer8(ByteCollection buffer, int offset, out int offsetPlus)
	{
		offsetPlus = offset + 1;
		return FromBuffer8(buffer, offset);
	}
	
	public static int ReadBuffer16(ByteCollection buffer, int offset, out int offsetPlus)
	{
		offsetPlus = offset + 2;
		return FromBuffer16(buffer, offset);
	}
	
	public static int ReadBuffer24(ByteCollection buffer, int offset, out int offsetPlus)
	{
		offsetPlus = offset + 3;
		return FromBuffer24(buffer, offset);
	}
	
	public static long ReadBuffer32(ByteCollection buffer, int offset, out int offsetPlus)
	{
		offsetPlus = offset + 4;
		return FromBuffer32(buffer, offset);
	}

	public static long ReadBuffer40(ByteCollection buffer, int offset, out int offsetPlus)
	{
		offsetPlus = offset + 5;
		return FromBuffer40(buffer, offset);
	}
	
	public static long ReadBuffer48(ByteCollection buffer, int offset, out int offsetPlus)
	{
		offsetPlus = offset + 6;
		return FromBuffer48(buffer, offset);
	}
	
	public static long ReadBuffer56(ByteCollection buffer, int offset, out int offsetPlus)
	{
		offsetPlus = offset + 7;
		return FromBuffer56(buffer, offset);
	}
	
	public static long ReadBuffer64(ByteCollection buffer, int offset, out int offsetPlus)
	{
		offsetPlus = offset + 8;
		return FromBuffer64(buffer, offset);
	}
	
	/// <summary>
	/// Chains the length read into the body read exactly as ReadDataOpaque8 does, but against the
	/// collection.
	/// </summary>
	public static byte[] ReadBufferOpaque8(ByteCollection buffer, int offset, out int offsetPlus)
	{
		int length = ReadBuffer8(buffer, offset, out offsetPlus);
		return ReadBuffer(length, buffer, offsetPlus, out offsetPlus);
	}
	
	public static byte[] ReadBufferOpaque16(ByteCollection buffer, int offset, out int offsetPlus)
	{
		int length = ReadBuffer16(buffer, offset, out offsetPlus);
		return ReadBuffer(length, buffer, offsetPlus, out offsetPlus);
	}
	
	public static byte[] ReadBufferOpaque24(ByteCollection buffer, int offset, out int offsetPlus)
	{
		int length = ReadBuffer24(buffer, offset, out offsetPlus);
		return ReadBuffer(length, buffer, offsetPlus, out offsetPlus);
	}
	
	/// <summary>
	/// The same unchecked long-to-int cast as ReadDataOpaque32: a length above int.MaxValue turns
	/// negative.
	/// </summary>
	public static byte[] ReadBufferOpaque32(ByteCollection buffer, int offset, out int offsetPlus)
	{
		int length = (int) ReadBuffer32(buffer, offset, out offsetPlus);
		return ReadBuffer(length, buffer, offsetPlus, out offsetPlus);
	}
	
	/// <summary>
	/// Calls GetRange directly instead of going through the out overload; the span taken is the
	/// same.
	/// </summary>
	public static byte[] ReadBuffer(int length, ByteCollection buffer, int offset)
	{
		return buffer.GetRange(offset, length);
	}
	
	public static int ReadBuffer8(ByteCollection buffer, int offset)
	{
		int offsetPlus = 0;
		return ReadBuffer8(buffer, offset, out offsetPlus);
	}
	
	public static int ReadBuffer16(ByteCollection buffer, int offset)
	{
		int offsetPlus = 0;
		return ReadBuffer16(buffer, offset, out offsetPlus);
	}
	
	public static int ReadBuffer24(ByteCollection buffer, int offset)
	{
		int offsetPlus = 0;
		return ReadBuffer24(buffer, offset, out offsetPlus);
	}
	
	public static long ReadBuffer32(ByteCollection buffer, int offset)
	{
		int offsetPlus = 0;
		return ReadBuffer32(buffer, offset, out offsetPlus);
	}
	
	public static long ReadBuffer40(ByteCollection buffer, int offset)
	{
		int offsetPlus = 0;
		return ReadBuffer40(buffer, offset, out offsetPlus);
	}
	
	public static long ReadBuffer48(ByteCollection buffer, int offset)
	{
		int offsetPlus = 0;
		return ReadBuffer48(buffer, offset, out offsetPlus);
	}
	
	public static long ReadBuffer56(ByteCollection buffer, int offset)
	{
		int offsetPlus = 0;
		return ReadBuffer56(buffer, offset, out offsetPlus);
	}
	
	public static long ReadBuffer64(ByteCollection buffer, int offset)
	{
		int offsetPlus = 0;
		return ReadBuffer64(buffer, offset, out offsetPlus);
	}
	
	public static byte[] ReadBufferOpaque8(ByteCollection buffer, int offset)
	{
		int offsetPlus = 0;
		return ReadBufferOpaque8(buffer, offset, out offsetPlus);
	}
	
	public static byte[] ReadBufferOpaque16(ByteCollection buffer, int offset)
	{
		int offsetPlus = 0;
		return ReadBufferOpaque16(buffer, offset, out offsetPlus);
	}
	
	public static byte[] ReadBufferOpaque24(ByteCollection buffer, int offset)
	{
		int offsetPlus = 0;
		return ReadBufferOpaque24(buffer, offset, out offsetPlus);
	}
	
	public static byte[] ReadBufferOpaque32(ByteCollection buffer, int offset)
	{
		int offsetPlus = 0;
		return ReadBufferOpaque32(buffer, offset, out offsetPlus);
	}
	
	public static byte[] ReadStream(int length, ByteInputStream stream)
	{
		byte[] data = new byte[length];
		int read = stream.Read(data, 0, length);
		// Unlike the fixed-width stream readers, a short read does not throw. The array is cut to
		// the count actually read, so asking for 10 bytes and getting 6 returns 6 bytes, and
		// callers that need the full length must check the result's length.
		if (read != length) data = BitAssistant.SubArray(data, 0, read);
		return data;
	}
	
	/// <summary>
	/// Stream readers take no offset and return no cursor, so reads must come in the same order as
	/// the matching writes.
	/// </summary>
	public static int ReadStream8(ByteInputStream stream)
	{
		return FromStream8(stream);
	}
	
	public static int ReadStream16(ByteInputStream stream)
	{
		return FromStream16(stream);
	}
	
	public static int ReadStream24(ByteInputStream stream)
	{
		return FromStream24(stream);
	}
	
	public static long ReadStream32(ByteInputStream stream)
	{
		return FromStream32(stream);
	}
	
	public static long ReadStream40(ByteInputStream stream)
	{
		return FromStream40(stream);
	}
	
	public static long ReadStream48(ByteInputStream stream)
	{
		return FromStream48(stream);
	}
	
	public static long ReadStream56(ByteInputStream stream)
	{
		return FromStream56(stream);
	}
	
	public static long ReadStream64(ByteInputStream stream)
	{
		return FromStream64(stream);
	}
	
	/// <summary>
	/// A negative result from the single-byte read returns null. A body shorter than its prefix
	/// says comes back short, through ReadStream, instead of failing.
	/// </summary>
	public static byte[] ReadStreamOpaque8(ByteInputStream stream)
	{
		int length = ReadStream8(stream);
		if (length < 0) return null;
		return ReadStream(length, stream);
	}
	
	/// <summary>
	/// For the 2- and 3-byte prefixes, a stream that ends inside the prefix throws in
	/// GetValueFromStream before this check is reached.
	/// </summary>
	public static byte[] ReadStreamOpaque16(ByteInputStream stream)
	{
		int length = ReadStream16(stream);
		if (length < 0) return null;
		return ReadStream(length, stream);
	}
	
	public static byte[] ReadStreamOpaque24(ByteInputStream stream)
	{
		int length = ReadStream24(stream);
		if (length < 0) return null;
		return ReadStream(length, stream);
	}
	
	/// <summary>
	/// A 32-bit length of 2^31 or more becomes negative in the unchecked int cast, so it returns
	/// null just like a negative result.
	/// </summary>
	public static byte[] ReadStreamOpaque32(ByteInputStream stream)
	{
		int length = (int) ReadStream32(stream);
		if (length < 0) return null;
		return ReadStream(length, stream);
	}
}
}
