/*
 * Converts integers of one to eight bytes to and from byte sequences, and moves them, alone or as
 * length-prefixed blocks, through a plain byte array addressed by offset, a ByteCollection, or a
 * ByteInputStream or ByteOutputStream. Every conversion wider than one byte goes through Binary
 * with a trailing true argument, so all widths share one setting, while the 8-bit forms handle a
 * single byte directly. The array readers, the array writers and the collection readers come in
 * pairs: one reports through offsetPlus the position just past what it touched, so calls can be
 * chained, and the other discards it. An opaque block is its length in the chosen width followed
 * by the bytes, and it is read back by decoding that length first. All members are static and keep
 * no state between calls.
 */
using System;

namespace VALMEBEX
{

/// <summary>
/// The class has no fields, so every method depends only on its arguments and on the objects passed
/// in.
/// </summary>
public class LittleEndianBuffer {
    #region Public Static Functions

    #region ToBytes Functions
    /// <summary>
    /// The cast keeps only the low eight bits, so 300 becomes 44 and -1 becomes 255; the result
    /// always has exactly one element.
    /// </summary>
    public static byte[] ToBytes8(int value) {
        return new byte[] { (byte)value };
    }

    public static byte[] ToBytes16(int value) {
        // Widths 16 and 24 take an int and the wider ones take a long. The size of the returned
        // array comes from Binary, and the writers below advance by that size.
        return Binary.ToBytes16(value, true);
    }

    public static byte[] ToBytes24(int value) {
        return Binary.ToBytes24(value, true);
    }

    public static byte[] ToBytes32(long value) {
        return Binary.ToBytes32(value, true);
    }

    public static byte[] ToBytes40(long value) {
        return Binary.ToBytes40(value, true);
    }

    public static byte[] ToBytes48(long value) {
        return Binary.ToBytes48(value, true);
    }

    public static byte[] ToBytes56(long value) {
        return Binary.ToBytes56(value, true);
    }

    public static byte[] ToBytes64(long value) {
        return Binary.ToBytes64(value, true);
    }

    /// <summary>
    /// Builds a scratch array of length bytes and fills its first count slots from data starting at
    /// offset, leaving the rest zero. count must not exceed length, and offset + count must lie
    /// within data or the indexing throws. For a 24-bit value length is 4 and count is 3, giving
    /// three copied bytes and one zero.
    /// </summary>
    private static byte[] GetValueFromData(byte[] data, int length, int offset, int count) {
        byte[] buf = new byte[length];

        for(int i = 0; i < length; i++) {
            buf[i] = 0;
        }

        for(int i = 0; i < count; i++) {
            buf[i] = data[offset + i];
        }

        return buf;
    }

    /// <summary>
    /// Same layout as GetValueFromData, but each byte comes from buffer.Get, called exactly count
    /// times. Nothing past offset + count - 1 in the collection is touched.
    /// </summary>
    private static byte[] GetValueFromBuffer(ByteCollection buffer, int length, int offset, int count) {
        byte[] buf = new byte[length];

        for(int i = 0; i < length; i++) {
            buf[i] = 0;
        }

        for(int i = 0; i < count; i++) {
            buf[i] = buffer.Get(offset + i);
        }

        return buf;
    }

    /// <summary>
    /// Fills the front of a zeroed scratch array of length bytes with count bytes taken from the
    /// stream by one Read call.
    /// </summary>
    private static byte[] GetValueFromStream(ByteInputStream stream, int length, int count) {
        byte[] buf = new byte[length];

        for(int i = 0; i < length; i++) {
            buf[i] = 0;
        }

        int read = stream.Read(buf, 0, count);
        // One Read must deliver every requested byte. Any shorter return, whether the stream has
        // ended or only handed back part of the data, raises an Exception instead of decoding a
        // partly filled value.
        if(read != count) {
            throw new Exception("Cannot read value beyond end of stream.");
        }

        return buf;
    }

    private static byte[] GetValue32FromData(byte[] data, int offset, int count) {
        // The 32 and 64 helpers fix the scratch size. Callers use 4 bytes for 16- and 24-bit
        // values and 8 bytes for 32 to 64 bits, so a 40-bit read copies 5 bytes and leaves 3 zero.
        return GetValueFromData(data, 4, offset, count);
    }

    private static byte[] GetValue64FromData(byte[] data, int offset, int count) {
        return GetValueFromData(data, 8, offset, count);
    }

    private static byte[] GetValue32FromBuffer(ByteCollection buffer, int offset, int count) {
        return GetValueFromBuffer(buffer, 4, offset, count);
    }

    private static byte[] GetValue64FromBuffer(ByteCollection buffer, int offset, int count) {
        return GetValueFromBuffer(buffer, 8, offset, count);
    }

    private static byte[] GetValue32FromStream(ByteInputStream stream, int count) {
        return GetValueFromStream(stream, 4, count);
    }

    private static byte[] GetValue64FromStream(ByteInputStream stream, int count) {
        return GetValueFromStream(stream, 8, count);
    }
    #endregion
    #region FromData Functions
    /// <summary>
    /// The array readers pass the caller's array and offset straight to Binary, without the padded
    /// copy that the collection and stream readers make. This 8-bit form returns the byte widened
    /// to int, in the range 0 to 255.
    /// </summary>
    public static int FromData8(byte[] data, int offset) {
        return data[offset];
    }

    public static int FromData16(byte[] data, int offset) {
        return Binary.FromBytes16(data, offset, true);
    }

    public static int FromData24(byte[] data, int offset) {
        return Binary.FromBytes24(data, offset, true);
    }

    public static long FromData32(byte[] data, int offset) {
        // From 32 bits upward the result is a long; the opaque readers cast it down to int before
        // using it as a length.
        return Binary.FromBytes32(data, offset, true);
    }

    public static long FromData40(byte[] data, int offset) {
        return Binary.FromBytes40(data, offset, true);
    }

    public static long FromData48(byte[] data, int offset) {
        return Binary.FromBytes48(data, offset, true);
    }

    public static long FromData56(byte[] data, int offset) {
        return Binary.FromBytes56(data, offset, true);
    }

    public static long FromData64(byte[] data, int offset) {
        return Binary.FromBytes64(data, offset, true);
    }
    #endregion
    #region FromBuffer Functions
    public static int FromBuffer8(ByteCollection buffer, int offset) {
        // Reads the single byte at offset directly, with no scratch array.
        return buffer.Get(offset);
    }

    public static int FromBuffer16(ByteCollection buffer, int offset) {
        // Copies 2 bytes from offset into a zeroed 4-byte array and decodes from index 0, so
        // Binary always sees the value at the start of a fresh array. The collection must hold at
        // least offset + 2 bytes.
        return Binary.FromBytes16(GetValue32FromBuffer(buffer, offset, 2), 0, true);
    }

    public static int FromBuffer24(ByteCollection buffer, int offset) {
        return Binary.FromBytes24(GetValue32FromBuffer(buffer, offset, 3), 0, true);
    }

    public static long FromBuffer32(ByteCollection buffer, int offset) {
        // From 32 bits the scratch array is 8 bytes; here 4 are copied and 4 stay zero.
        return Binary.FromBytes32(GetValue64FromBuffer(buffer, offset, 4), 0, true);
    }

    public static long FromBuffer40(ByteCollection buffer, int offset) {
        return Binary.FromBytes40(GetValue64FromBuffer(buffer, offset, 5), 0, true);
    }

    public static long FromBuffer48(ByteCollection buffer, int offset) {
        return Binary.FromBytes48(GetValue64FromBuffer(buffer, offset, 6), 0, true);
    }

    public static long FromBuffer56(ByteCollection buffer, int offset) {
        return Binary.FromBytes56(GetValue64FromBuffer(buffer, offset, 7), 0, true);
    }

    public static long FromBuffer64(ByteCollection buffer, int offset) {
        // A 64-bit read fills all 8 scratch bytes, so no padding remains.
        return Binary.FromBytes64(GetValue64FromBuffer(buffer, offset, 8), 0, true);
    }
    #endregion
    #region FromStream Functions
    public static int FromStream8(ByteInputStream stream) {
        // Returns stream.Read() unchanged, without the short-read check the wider stream readers
        // make. ReadStreamOpaque8 tests this result for a negative value.
        return stream.Read();
    }

    public static int FromStream16(ByteInputStream stream) {
        // Pulls two bytes into a zeroed 4-byte array; if the stream yields fewer,
        // GetValueFromStream throws before decoding.
        return Binary.FromBytes16(GetValue32FromStream(stream, 2), 0, true);
    }

    public static int FromStream24(ByteInputStream stream) {
        return Binary.FromBytes24(GetValue32FromStream(stream, 3), 0, true);
    }

    public static long FromStream32(ByteInputStream stream) {
        // On success this consumes exactly 4 bytes from the stream; the 40- to 64-bit forms
        // consume 5 to 8.
        return Binary.FromBytes32(GetValue64FromStream(stream, 4), 0, true);
    }

    public static long FromStream40(ByteInputStream stream) {
        return Binary.FromBytes40(GetValue64FromStream(stream, 5), 0, true);
    }

    public static long FromStream48(ByteInputStream stream) {
        return Binary.FromBytes48(GetValue64FromStream(stream, 6), 0, true);
    }

    public static long FromStream56(ByteInputStream stream) {
        return Binary.FromBytes56(GetValue64FromStream(stream, 7), 0, true);
    }

    public static long FromStream64(ByteInputStream stream) {
        return Binary.FromBytes64(GetValue64FromStream(stream, 8), 0, true);
    }
    #endregion
    #region Write Functions

    #region Append Offset Based
    // Data
    public static void WriteData(byte[] value, byte[] data, int offset, out int offsetPlus) {
        // Copies the whole of value. An empty value copies nothing and leaves offsetPlus equal to
        // offset.
        WriteData(value, 0, value.Length, data, offset, out offsetPlus);
    }

    public static void WriteData(byte[] value, int valueIndex, int valueLength, byte[] data, int offset, out int offsetPlus) {
        // Writes into data in place and never grows it, so data must already have room for
        // valueLength bytes at offset.
        BitAssistant.Copy(value, valueIndex, data, offset, valueLength);
        // Advances by valueLength, not by value.Length, so copying 3 bytes of a 10-byte array to
        // offset 20 gives 23.
        offsetPlus = offset + valueLength;
    }

    public static void WriteData8(int value, byte[] data, int offset, out int offsetPlus) {
        // Stores only the low byte of value and always advances offsetPlus by one.
        WriteData(ToBytes8(value), data, offset, out offsetPlus);
    }

    public static void WriteData16(int value, byte[] data, int offset, out int offsetPlus) {
        WriteData(ToBytes16(value), data, offset, out offsetPlus);
    }

    public static void WriteData24(int value, byte[] data, int offset, out int offsetPlus) {
        WriteData(ToBytes24(value), data, offset, out offsetPlus);
    }

    public static void WriteData32(long value, byte[] data, int offset, out int offsetPlus) {
        // Each fixed-width writer converts first and then copies, so offsetPlus advances by the
        // length of the array that ToBytes returns.
        WriteData(ToBytes32(value), data, offset, out offsetPlus);
    }

    public static void WriteData40(long value, byte[] data, int offset, out int offsetPlus) {
        WriteData(ToBytes40(value), data, offset, out offsetPlus);
    }

    public static void WriteData48(long value, byte[] data, int offset, out int offsetPlus) {
        WriteData(ToBytes48(value), data, offset, out offsetPlus);
    }

    public static void WriteData56(long value, byte[] data, int offset, out int offsetPlus) {
        WriteData(ToBytes56(value), data, offset, out offsetPlus);
    }

    public static void WriteData64(long value, byte[] data, int offset, out int offsetPlus) {
        WriteData(ToBytes64(value), data, offset, out offsetPlus);
    }

    // OpaqueData
    public static void WriteDataOpaque8(byte[] value, byte[] data, int offset, out int offsetPlus) {
        // Writes the one-byte length prefix, then the bytes. Because ToBytes8 keeps only the low
        // byte, the prefix matches only when value has fewer than 256 bytes; a 300-byte value gets
        // prefix 44 followed by all 300 bytes.
        WriteData8(value.Length, data, offset, out offsetPlus);
        // offsetPlus is both input and output: the body starts where the prefix ended, and the
        // final value lies just past the body.
        WriteData(value, data, offsetPlus, out offsetPlus);
    }

    public static void WriteDataOpaque16(byte[] value, byte[] data, int offset, out int offsetPlus) {
        // Example: a 5-byte value at offset 10 puts the prefix at 10 and 11 and the body at 12
        // through 16, leaving offsetPlus at 17.
        WriteData16(value.Length, data, offset, out offsetPlus);
        WriteData(value, data, offsetPlus, out offsetPlus);
    }

    public static void WriteDataOpaque24(byte[] value, byte[] data, int offset, out int offsetPlus) {
        WriteData24(value.Length, data, offset, out offsetPlus);
        WriteData(value, data, offsetPlus, out offsetPlus);
    }

    public static void WriteDataOpaque32(byte[] value, byte[] data, int offset, out int offsetPlus) {
        // The int length widens to long for the 32-bit prefix, so any array length fits.
        WriteData32(value.Length, data, offset, out offsetPlus);
        WriteData(value, data, offsetPlus, out offsetPlus);

    }

    public static void WriteDataOpaque40(byte[] value, byte[] data, int offset, out int offsetPlus) {
        WriteData40(value.Length, data, offset, out offsetPlus);
        WriteData(value, data, offsetPlus, out offsetPlus);
    }

    public static void WriteDataOpaque48(byte[] value, byte[] data, int offset, out int offsetPlus) {
        WriteData48(value.Length, data, offset, out offsetPlus);
        WriteData(value, data, offsetPlus, out offsetPlus);
    }

    public static void WriteDataOpaque56(byte[] value, byte[] data, int offset, out int offsetPlus) {
        WriteData56(value.Length, data, offset, out offsetPlus);
        WriteData(value, data, offsetPlus, out offsetPlus);
    }

    public static void WriteDataOpaque64(byte[] value, byte[] data, int offset, out int offsetPlus) {
        WriteData64(value.Length, data, offset, out offsetPlus);
        WriteData(value, data, offsetPlus, out offsetPlus);
    }
    #endregion
    #region No Append Offset Based
    // Data
    public static void WriteData(byte[] value, byte[] data, int offset) {
        // Runs the same write and drops the end position, for callers that place each field at an
        // offset they already know.
        int offsetPlus = 0;
        WriteData(value, data, offset, out offsetPlus);
    }

    public static void WriteData(byte[] value, int valueIndex, int valueLength, byte[] data, int offset) {
        int offsetPlus = 0;
        WriteData(value, valueIndex, valueLength, data, offset, out offsetPlus);
    }

    public static void WriteData8(int value, byte[] data, int offset) {
        int offsetPlus = 0;
        WriteData8(value, data, offset, out offsetPlus);
    }

    public static void WriteData16(int value, byte[] data, int offset) {
        int offsetPlus = 0;
        WriteData16(value, data, offset, out offsetPlus);
    }

    public static void WriteData24(int value, byte[] data, int offset) {
        int offsetPlus = 0;
        WriteData24(value, data, offset, out offsetPlus);
    }

    public static void WriteData32(long value, byte[] data, int offset) {
        int offsetPlus = 0;
        WriteData32(value, data, offset, out offsetPlus);
    }

    public static void WriteData40(long value, byte[] data, int offset) {
        int offsetPlus = 0;
        WriteData40(value, data, offset, out offsetPlus);
    }

    public static void WriteData48(long value, byte[] data, int offset) {
        int offsetPlus = 0;
        WriteData48(value, data, offset, out offsetPlus);
    }

    public static void WriteData56(long value, byte[] data, int offset) {
        int offsetPlus = 0;
        WriteData56(value, data, offset, out offsetPlus);
    }

    public static void WriteData64(long value, byte[] data, int offset) {
        int offsetPlus = 0;
        WriteData64(value, data, offset, out offsetPlus);
    }

    // OpaqueData
    public static void WriteDataOpaque8(byte[] value, byte[] data, int offset) {
        // Writes prefix and body at offset exactly as the chaining form does. The caller must work
        // out where the next field starts from the prefix width plus value.Length.
        int offsetPlus = 0;
        WriteDataOpaque8(value, data, offset, out offsetPlus);
    }

    public static void WriteDataOpaque16(byte[] value, byte[] data, int offset) {
        int offsetPlus = 0;
        WriteDataOpaque16(value, data, offset, out offsetPlus);
    }

    public static void WriteDataOpaque24(byte[] value, byte[] data, int offset) {
        int offsetPlus = 0;
        WriteDataOpaque24(value, data, offset, out offsetPlus);
    }

    public static void WriteDataOpaque32(byte[] value, byte[] data, int offset) {
        int offsetPlus = 0;
        WriteDataOpaque32(value, data, offset, out offsetPlus);
    }

    public static void WriteDataOpaque40(byte[] value, byte[] data, int offset) {
        int offsetPlus = 0;
        WriteDataOpaque40(value, data, offset, out offsetPlus);
    }

    public static void WriteDataOpaque48(byte[] value, byte[] data, int offset) {
        int offsetPlus = 0;
        WriteDataOpaque48(value, data, offset, out offsetPlus);
    }

    public static void WriteDataOpaque56(byte[] value, byte[] data, int offset) {
        int offsetPlus = 0;
        WriteDataOpaque56(value, data, offset, out offsetPlus);
    }

    public static void WriteDataOpaque64(byte[] value, byte[] data, int offset) {
        int offsetPlus = 0;
        WriteDataOpaque64(value, data, offset, out offsetPlus);
    }
    #endregion
    // Buffer
    public static void WriteBuffer(byte[] value, ByteCollection buffer) {
        // Appends to the end of the collection with no offset, so each call places its bytes after
        // whatever earlier calls added.
        buffer.AddRange(value);
    }

    public static void WriteBuffer8(int value, ByteCollection buffer) {
        // Appends exactly one byte, the low eight bits of value.
        WriteBuffer(ToBytes8(value), buffer);
    }

    public static void WriteBuffer16(int value, ByteCollection buffer) {
        WriteBuffer(ToBytes16(value), buffer);
    }

    public static void WriteBuffer24(int value, ByteCollection buffer) {
        WriteBuffer(ToBytes24(value), buffer);
    }

    public static void WriteBuffer32(long value, ByteCollection buffer) {
        WriteBuffer(ToBytes32(value), buffer);
    }

    public static void WriteBuffer40(long value, ByteCollection buffer) {
        WriteBuffer(ToBytes40(value), buffer);
    }

    public static void WriteBuffer48(long value, ByteCollection buffer) {
        WriteBuffer(ToBytes48(value), buffer);
    }

    public static void WriteBuffer56(long value, ByteCollection buffer) {
        WriteBuffer(ToBytes56(value), buffer);
    }

    public static void WriteBuffer64(long value, ByteCollection buffer) {
        WriteBuffer(ToBytes64(value), buffer);
    }

    // OpaqueBuffer
    public static void WriteBufferOpaque8(byte[] value, ByteCollection buffer) {
        // Prefix and body are appended by two separate calls in that order. The same under-256
        // limit on value.Length applies as for WriteDataOpaque8.
        WriteBuffer8(value.Length, buffer);
        WriteBuffer(value, buffer);
    }

    public static void WriteBufferOpaque16(byte[] value, ByteCollection buffer) {
        // Example: appending a 3-byte value to an empty collection leaves 2 prefix bytes and then
        // 3 body bytes, 5 in all.
        WriteBuffer16(value.Length, buffer);
        WriteBuffer(value, buffer);
    }

    public static void WriteBufferOpaque24(byte[] value, ByteCollection buffer) {
        WriteBuffer24(value.Length, buffer);
        WriteBuffer(value, buffer);
    }

    public static void WriteBufferOpaque32(byte[] value, ByteCollection buffer) {
        WriteBuffer32(value.Length, buffer);
        WriteBuffer(value, buffer);
    }

    public static void WriteBufferOpaque40(byte[] value, ByteCollection buffer) {
        WriteBuffer40(value.Length, buffer);
        WriteBuffer(value, buffer);
    }

    public static void WriteBufferOpaque48(byte[] value, ByteCollection buffer) {
        WriteBuffer48(value.Length, buffer);
        WriteBuffer(value, buffer);
    }

    public static void WriteBufferOpaque56(byte[] value, ByteCollection buffer) {
        WriteBuffer56(value.Length, buffer);
        WriteBuffer(value, buffer);
    }

    public static void WriteBufferOpaque64(byte[] value, ByteCollection buffer) {
        WriteBuffer64(value.Length, buffer);
        WriteBuffer(value, buffer);
    }

    // Stream
    public static void WriteStream(byte[] value, ByteOutputStream stream) {
        // Hands the whole array to the stream in one WriteBuffer call; every fixed-width and
        // opaque stream writer goes through here.
        stream.WriteBuffer(value);
    }
    public static void WriteStream8(int value, ByteOutputStream stream) {
        WriteStream(ToBytes8(value), stream);
    }

    public static void WriteStream16(int value, ByteOutputStream stream) {
        WriteStream(ToBytes16(value), stream);
    }

    public static void WriteStream24(int value, ByteOutputStream stream) {
        WriteStream(ToBytes24(value), stream);
    }

    public static void WriteStream32(long value, ByteOutputStream stream) {
        WriteStream(ToBytes32(value), stream);
    }

    public static void WriteStream40(long value, ByteOutputStream stream) {
        WriteStream(ToBytes40(value), stream);
    }

    public static void WriteStream48(long value, ByteOutputStream stream) {
        WriteStream(ToBytes48(value), stream);
    }

    public static void WriteStream56(long value, ByteOutputStream stream) {
        WriteStream(ToBytes56(value), stream);
    }

    public static void WriteStream64(long value, ByteOutputStream stream) {
        WriteStream(ToBytes64(value), stream);
    }

    // OpaqueStream
    public static void WriteStreamOpaque8(byte[] value, ByteOutputStream stream) {
        // The length goes out first so that ReadStreamOpaque8 can decode it before asking for the
        // body; only the low byte of value.Length is written.
        WriteStream8(value.Length, stream);
        WriteStream(value, stream);
    }

    public static void WriteStreamOpaque16(byte[] value, ByteOutputStream stream) {
        WriteStream16(value.Length, stream);
        WriteStream(value, stream);
    }

    public static void WriteStreamOpaque24(byte[] value, ByteOutputStream stream) {
        WriteStream24(value.Length, stream);
        WriteStream(value, stream);
    }

    public static void WriteStreamOpaque32(byte[] value, ByteOutputStream stream) {
        WriteStream32(value.Length, stream);
        WriteStream(value, stream);
    }

    public static void WriteStreamOpaque40(byte[] value, ByteOutputStream stream) {
        WriteStream40(value.Length, stream);
        WriteStream(value, stream);
    }

    public static void WriteStreamOpaque48(byte[] value, ByteOutputStream stream) {
        WriteStream48(value.Length, stream);
        WriteStream(value, stream);
    }

    public static void WriteStreamOpaque56(byte[] value, ByteOutputStream stream) {
        WriteStream56(value.Length, stream);
        WriteStream(value, stream);
    }

    public static void WriteStreamOpaque64(byte[] value, ByteOutputStream stream) {
        WriteStream64(value.Length, stream);
        WriteStream(value, stream);
    }
    #endregion
    #region Read Functions

    #region Append Offset Based
    // Data
    public static byte[] ReadData(int length, byte[] data, int offset, out int offsetPlus) {
        // The end position comes from offset + length alone, not from the size of the returned
        // array. A length of 0 leaves offsetPlus equal to offset.
        offsetPlus = offset + length;

        return BitAssistant.SubArray(data, offset, length);
    }

    public static int ReadData8(byte[] data, int offset, out int offsetPlus) {
        // Each fixed-width reader advances offsetPlus by its own width, 1 to 8 bytes, before
        // decoding.
        offsetPlus = offset + 1;

        return FromData8(data, offset);
    }

    public static int ReadData16(byte[] data, int offset, out int offsetPlus) {
        offsetPlus = offset + 2;

        return FromData16(data, offset);
    }

    public static int ReadData24(byte[] data, int offset, out int offsetPlus) {
        offsetPlus = offset + 3;

        return FromData24(data, offset);
    }

    public static long ReadData32(byte[] data, int offset, out int offsetPlus) {
        offsetPlus = offset + 4;

        return FromData32(data, offset);
    }

    public static long ReadData40(byte[] data, int offset, out int offsetPlus) {
        offsetPlus = offset + 5;

        return FromData40(data, offset);
    }

    public static long ReadData48(byte[] data, int offset, out int offsetPlus) {
        offsetPlus = offset + 6;

        return FromData48(data, offset);
    }

    public static long ReadData56(byte[] data, int offset, out int offsetPlus) {
        offsetPlus = offset + 7;

        return FromData56(data, offset);
    }

    public static long ReadData64(byte[] data, int offset, out int offsetPlus) {
        offsetPlus = offset + 8;

        return FromData64(data, offset);
    }

    // OpaqueData
    public static byte[] ReadDataOpaque8(byte[] data, int offset, out int offsetPlus) {
        // The prefix comes back in 0 to 255, and that many bytes are taken right after it.
        // Example: data {3, x, y, z} at offset 0 gives a three-byte result and offsetPlus 4.
        int length = ReadData8(data, offset, out offsetPlus);
        return ReadData(length, data, offsetPlus, out offsetPlus);
    }

    public static byte[] ReadDataOpaque16(byte[] data, int offset, out int offsetPlus) {
        int length = ReadData16(data, offset, out offsetPlus);
        return ReadData(length, data, offsetPlus, out offsetPlus);
    }

    public static byte[] ReadDataOpaque24(byte[] data, int offset, out int offsetPlus) {
        int length = ReadData24(data, offset, out offsetPlus);
        return ReadData(length, data, offsetPlus, out offsetPlus);
    }

    public static byte[] ReadDataOpaque32(byte[] data, int offset, out int offsetPlus) {
        // The 32-bit prefix is a long cast to int. In the default unchecked context a prefix of
        // 0x80000000 or more wraps to a negative length, which is passed on to ReadData as is.
        int length = (int)ReadData32(data, offset, out offsetPlus);
        return ReadData(length, data, offsetPlus, out offsetPlus);
    }
    #endregion
    #region No Append Offset Based
    // Data
    public static byte[] ReadData(int length, byte[] data, int offset) {
        // No end position is reported, so a caller reading several fields must add length itself.
        return BitAssistant.SubArray(data, offset, length);
    }

    public static int ReadData8(byte[] data, int offset) {
        int offsetPlus = 0;

        return ReadData8(data, offset, out offsetPlus);
    }

    public static int ReadData16(byte[] data, int offset) {
        int offsetPlus = 0;

        return ReadData16(data, offset, out offsetPlus);
    }

    public static int ReadData24(byte[] data, int offset) {
        int offsetPlus = 0;

        return ReadData24(data, offset, out offsetPlus);
    }

    public static long ReadData32(byte[] data, int offset) {
        int offsetPlus = 0;

        return ReadData32(data, offset, out offsetPlus);
    }

    public static long ReadData40(byte[] data, int offset) {
        int offsetPlus = 0;

        return ReadData40(data, offset, out offsetPlus);
    }

    public static long ReadData48(byte[] data, int offset) {
        int offsetPlus = 0;

        return ReadData48(data, offset, out offsetPlus);
    }

    public static long ReadData56(byte[] data, int offset) {
        int offsetPlus = 0;

        return ReadData56(data, offset, out offsetPlus);
    }

    public static long ReadData64(byte[] data, int offset) {
        int offsetPlus = 0;

        return ReadData64(data, offset, out offsetPlus);
    }

    // OpaqueData
    public static byte[] ReadDataOpaque8(byte[] data, int offset) {
        int offsetPlus = 0;

        // Decodes prefix and body at offset. Only the block is returned, so the bytes consumed
        // equal the prefix width plus the result's length.
        return ReadDataOpaque8(data, offset, out offsetPlus);
    }

    public static byte[] ReadDataOpaque16(byte[] data, int offset) {
        int offsetPlus = 0;

        return ReadDataOpaque16(data, offset, out offsetPlus);
    }

    public static byte[] ReadDataOpaque24(byte[] data, int offset) {
        int offsetPlus = 0;

        return ReadDataOpaque24(data, offset, out offsetPlus);
    }

    public static byte[] ReadDataOpaque32(byte[] data, int offset) {
        int offsetPlus = 0;

        return ReadDataOpaque32(data, offset, out offsetPlus);
    }
    #endregion
    // Buffer
    public static byte[] ReadBuffer(int length, ByteCollection buffer, int offset, out int offsetPlus) {
        // Same order as ReadData: the end position is computed first, then GetRange supplies the
        // span.
        offsetPlus = offset + length;

        return buffer.GetRange(offset, length);
    }

    public static int ReadBuffer8(ByteCollection buffer, int offset, out int offsetPlus) {
        // Advances by one and reads the byte at the original offset.
        offsetPlus = offset + 1;

        return FromBuffer8(buffer, offset);
    }

    public static int ReadBuffer16(ByteCollection buffer, int offset, out int offsetPlus) {
        offsetPlus = offset + 2;

        // Goes through the padded copy in FromBuffer16, so only offset and offset + 1 are read
        // from the collection.
        return FromBuffer16(buffer, offset);
    }

    public static int ReadBuffer24(ByteCollection buffer, int offset, out int offsetPlus) {
        offsetPlus = offset + 3;

        return FromBuffer24(buffer, offset);
    }

    public static long ReadBuffer32(ByteCollection buffer, int offset, out int offsetPlus) {
        offsetPlus = offset + 4;

        return FromBuffer32(buffer, offset);
    }

    public static long ReadBuffer40(ByteCollection buffer, int offset, out int offsetPlus) {
        offsetPlus = offset + 5;

        return FromBuffer40(buffer, offset);
    }

    public static long ReadBuffer48(ByteCollection buffer, int offset, out int offsetPlus) {
        offsetPlus = offset + 6;

        return FromBuffer48(buffer, offset);
    }

    public static long ReadBuffer56(ByteCollection buffer, int offset, out int offsetPlus) {
        offsetPlus = offset + 7;

        return FromBuffer56(buffer, offset);
    }

    public static long ReadBuffer64(ByteCollection buffer, int offset, out int offsetPlus) {
        offsetPlus = offset + 8;

        return FromBuffer64(buffer, offset);
    }

    // OpaqueBuffer
    public static byte[] ReadBufferOpaque8(ByteCollection buffer, int offset, out int offsetPlus) {
        // The block starts right after the prefix, as in the array readers.
        int length = ReadBuffer8(buffer, offset, out offsetPlus);
        // offsetPlus enters as the body's start and leaves as its end: a one-byte prefix of 2 at
        // offset 7 yields the bytes at 8 and 9 and offsetPlus 10.
        return ReadBuffer(length, buffer, offsetPlus, out offsetPlus);
    }

    public static byte[] ReadBufferOpaque16(ByteCollection buffer, int offset, out int offsetPlus) {
        int length = ReadBuffer16(buffer, offset, out offsetPlus);
        return ReadBuffer(length, buffer, offsetPlus, out offsetPlus);
    }

    public static byte[] ReadBufferOpaque24(ByteCollection buffer, int offset, out int offsetPlus) {
        int length = ReadBuffer24(buffer, offset, out offsetPlus);
        return ReadBuffer(length, buffer, offsetPlus, out offsetPlus);
    }


    public static byte[] ReadBufferOpaque32(ByteCollection buffer, int offset, out int offsetPlus) {
        // The cast to int behaves as in ReadDataOpaque32, so a large prefix becomes a negative
        // length.
        int length = (int)ReadBuffer32(buffer, offset, out offsetPlus);
        return ReadBuffer(length, buffer, offsetPlus, out offsetPlus);
    }


    public static byte[] ReadBuffer(int length, ByteCollection buffer, int offset) {
        // Returns the span without reporting where it ended.
        return buffer.GetRange(offset, length);
    }

    public static int ReadBuffer8(ByteCollection buffer, int offset) {
        int offsetPlus = 0;

        return ReadBuffer8(buffer, offset, out offsetPlus);
    }

    public static int ReadBuffer16(ByteCollection buffer, int offset) {
        int offsetPlus = 0;

        return ReadBuffer16(buffer, offset, out offsetPlus);
    }

    public static int ReadBuffer24(ByteCollection buffer, int offset) {
        int offsetPlus = 0;

        return ReadBuffer24(buffer, offset, out offsetPlus);
    }

    public static long ReadBuffer32(ByteCollection buffer, int offset) {
        int offsetPlus = 0;

        return ReadBuffer32(buffer, offset, out offsetPlus);
    }

    public static long ReadBuffer40(ByteCollection buffer, int offset) {
        int offsetPlus = 0;

        return ReadBuffer40(buffer, offset, out offsetPlus);
    }

    public static long ReadBuffer48(ByteCollection buffer, int offset) {
        int offsetPlus = 0;

        return ReadBuffer48(buffer, offset, out offsetPlus);
    }

    public static long ReadBuffer56(ByteCollection buffer, int offset) {
        int offsetPlus = 0;

        return ReadBuffer56(buffer, offset, out offsetPlus);
    }

    public static long ReadBuffer64(ByteCollection buffer, int offset) {
        int offsetPlus = 0;

        return ReadBuffer64(buffer, offset, out offsetPlus);
    }
    // OpaqueBuffer
    public static byte[] ReadBufferOpaque8(ByteCollection buffer, int offset) {
        int offsetPlus = 0;

        // Decodes the prefix and the body at offset; the caller must add 1 plus the result's
        // length to find the next field.
        return ReadBufferOpaque8(buffer, offset, out offsetPlus);
    }

    public static byte[] ReadBufferOpaque16(ByteCollection buffer, int offset) {
        int offsetPlus = 0;

        return ReadBufferOpaque16(buffer, offset, out offsetPlus);
    }

    public static byte[] ReadBufferOpaque24(ByteCollection buffer, int offset) {
        int offsetPlus = 0;

        return ReadBufferOpaque24(buffer, offset, out offsetPlus);
    }


    public static byte[] ReadBufferOpaque32(ByteCollection buffer, int offset) {
        int offsetPlus = 0;

        return ReadBufferOpaque32(buffer, offset, out offsetPlus);
    }


    // Stream
    public static byte[] ReadStream(int length, ByteInputStream stream) {
        // Reads in chunks of at most 8192 bytes, so one scratch array serves any length; 20000 is
        // requested as 8192, 8192 and 3616, or in more requests if the stream returns less. A
        // negative length gives a negative array size and throws; the opaque readers return null
        // before reaching here in that case.
        byte[] chunk = new byte[Math.Min(length, 8192)];
        System.IO.MemoryStream data = new System.IO.MemoryStream();
        int total = 0;

        // A length of 0 skips the loop and returns an empty array.
        while(total < length) {
            int read = stream.Read(chunk, 0, Math.Min(chunk.Length, length - total));
            // A return of zero or less ends the loop early, so the result can be shorter than
            // length with no error, unlike the fixed-width stream readers, which throw.
            if(read <= 0) {
                break;
            }
            data.Write(chunk, 0, read);
            total += read;
        }

        // Only bytes actually read are returned, so the array's length tells how much arrived.
        return data.ToArray();
    }
    public static int ReadStream8(ByteInputStream stream) {
        // The 8-bit reader passes stream.Read() through unchecked; the wider ones throw on a short
        // read.
        return FromStream8(stream);
    }

    public static int ReadStream16(ByteInputStream stream) {
        return FromStream16(stream);
    }

    public static int ReadStream24(ByteInputStream stream) {
        return FromStream24(stream);
    }


    public static long ReadStream32(ByteInputStream stream) {
        return FromStream32(stream);
    }

    public static long ReadStream40(ByteInputStream stream) {
        return FromStream40(stream);
    }

    public static long ReadStream48(ByteInputStream stream) {
        return FromStream48(stream);
    }

    public static long ReadStream56(ByteInputStream stream) {
        return FromStream56(stream);
    }

    public static long ReadStream64(ByteInputStream stream) {
        return FromStream64(stream);
    }

    // OpaqueStream
    public static byte[] ReadStreamOpaque8(ByteInputStream stream) {
        // Here the length is stream.Read()'s result unchanged, so a negative return from it gives
        // null instead of an exception.
        int length = ReadStream8(stream);

        if(length < 0) {
            return null;
        } else {
            // The body may be shorter than length if the stream ends, since ReadStream does not
            // throw.
            return ReadStream(length, stream);
        }
    }

    public static byte[] ReadStreamOpaque16(ByteInputStream stream) {
        // The 16-bit prefix goes through GetValueFromStream, so a stream that ends inside the
        // prefix throws before the sign test.
        int length = ReadStream16(stream);

        if(length < 0) {
            return null;
        } else {
            return ReadStream(length, stream);
        }
    }

    public static byte[] ReadStreamOpaque24(ByteInputStream stream) {
        int length = ReadStream24(stream);

        if(length < 0) {
            return null;
        } else {
            return ReadStream(length, stream);
        }
    }

    public static byte[] ReadStreamOpaque32(ByteInputStream stream) {
        // The cast to int can make a large 32-bit prefix negative; 0x80000000 becomes -2147483648
        // and takes the null branch.
        int length = (int)ReadStream32(stream);

        if(length < 0) {
            return null;
        } else {
            // As in the other opaque stream readers, a body cut short by the end of the stream
            // comes back shorter than the prefix says.
            return ReadStream(length, stream);
        }
    }
    #endregion
    #endregion
}
}
