using System;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A view onto bytes of an array (Index, Length), with big-endian reads and writes of whole
    /// bytes and of bit fields (bit offsets count from the most significant bit). Subset gives a
    /// view that shares the array (<see cref="DataBufferSubset" />).
    /// </summary>
    public class DataBuffer
    {
        private byte[] _Data;

        /// <summary>
        /// The array that holds the bytes; the view starts at <see cref="Index" />.
        /// </summary>
        public virtual byte[] Data { get { return _Data; } }

        /// <summary>
        /// Where the view starts in <see cref="Data" />.
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// The number of bytes in the view.
        /// </summary>
        public int Length { get; private set; }

        /// <summary>
        /// Whether multi-byte values are little-endian (default big-endian, network order).
        /// </summary>
        public bool LittleEndian { get; set; }

        /// <summary>
        /// Whether this is a view onto another buffer.
        /// </summary>
        public virtual bool IsSubset { get { return false; } }

        /// <summary>
        /// Whether the buffer came from a pool.
        /// </summary>
        public virtual bool IsPooled { get { return false; } }

        internal DataBuffer(byte[] data, int index, int length, bool littleEndian)
        {
            _Data = data;
            Index = index;
            Length = length;
            LittleEndian = littleEndian;
        }

        /// <summary>
        /// A new empty buffer.
        /// </summary>
        public static DataBuffer Empty { get { return new DataBuffer(new byte[0], 0, 0, false); } }

        /// <summary>
        /// A buffer of <paramref name="length" /> zero bytes.
        /// </summary>
        public static DataBuffer Allocate(int length)
        {
            return new DataBuffer(new byte[length], 0, length, false);
        }

        /// <summary>
        /// Wraps an array without copying it.
        /// </summary>
        public static DataBuffer Wrap(byte[] data)
        {
            return new DataBuffer(data, 0, data.Length, false);
        }

        /// <summary>
        /// Wraps part of an array without copying it.
        /// </summary>
        public static DataBuffer Wrap(byte[] data, int index, int length)
        {
            // The root always starts at 0, so a subset's Index is an index into the array.
            return index == 0 ? new DataBuffer(data, 0, length, false) : Wrap(data).Subset(index, length);
        }

        /// <summary>
        /// A view from <paramref name="offset" /> to the end, sharing the bytes.
        /// </summary>
        public virtual DataBuffer Subset(int offset)
        {
            return Subset(offset, Length - offset);
        }

        /// <summary>
        /// A view of <paramref name="length" /> bytes from <paramref name="offset" />, sharing the bytes.
        /// </summary>
        public virtual DataBuffer Subset(int offset, int length)
        {
            if (offset < 0 || length < 0 || offset + length > Length)
            {
                throw new ArgumentOutOfRangeException("offset", "Subset is outside the buffer.");
            }
            return new DataBufferSubset(this, Index + offset, length);
        }

        /// <summary>
        /// Marks one more holder of the buffer; buffers are not pooled, so nothing is counted.
        /// </summary>
        public virtual DataBuffer Keep()
        {
            return this;
        }

        /// <summary>
        /// Releases one holder of the buffer; buffers are not pooled, so the garbage collector frees them.
        /// </summary>
        public virtual DataBuffer Free()
        {
            return this;
        }

        /// <summary>
        /// Grows (or shrinks) the buffer to <paramref name="length" /> bytes, keeping its content.
        /// </summary>
        public virtual void Resize(int length)
        {
            if (IsSubset && length > Length)
            {
                // A subset's bytes belong to its parent's array, so it can only shrink.
                throw new Exception("Cannot grow a DataBuffer subset.");
            }
            if (Index + length > Data.Length)
            {
                byte[] data = new byte[length];
                Buffer.BlockCopy(Data, Index, data, 0, Math.Min(Length, length));
                _Data = data;
                Index = 0;
            }
            Length = length;
        }

        /// <summary>
        /// Adds the bytes of <paramref name="buffer" /> at the end of this buffer.
        /// </summary>
        public virtual DataBuffer Append(DataBuffer buffer)
        {
            return Append(new[] { buffer });
        }

        /// <summary>
        /// Adds the bytes of <paramref name="buffers" /> at the end of this buffer.
        /// </summary>
        public virtual DataBuffer Append(DataBuffer[] buffers)
        {
            int offset = Length;
            int length = Length;
            foreach (DataBuffer buffer in buffers)
            {
                length += buffer.Length;
            }
            Resize(length);
            foreach (DataBuffer buffer in buffers)
            {
                Write(buffer, offset, out offset);
            }
            return this;
        }

        /// <summary>
        /// Adds the bytes of <paramref name="buffer" /> in front of this buffer.
        /// </summary>
        public virtual DataBuffer Prepend(DataBuffer buffer)
        {
            Prepend(new[] { buffer });
            return this;
        }

        /// <summary>
        /// Adds the bytes of <paramref name="buffers" /> in front of this buffer.
        /// </summary>
        public virtual void Prepend(DataBuffer[] buffers)
        {
            byte[] old = ToArray();
            int offset = 0;
            Resize(0);
            foreach (DataBuffer buffer in buffers)
            {
                offset += buffer.Length;
            }
            Resize(offset + old.Length);
            offset = 0;
            foreach (DataBuffer buffer in buffers)
            {
                Write(buffer, offset, out offset);
            }
            WriteBytes(old, offset);
        }

        /// <summary>
        /// A copy of the bytes of the view.
        /// </summary>
        public byte[] ToArray()
        {
            byte[] array = new byte[Length];
            Buffer.BlockCopy(Data, Index, array, 0, Length);
            return array;
        }

        /// <summary>
        /// The bytes as lower-case hexadecimal.
        /// </summary>
        public string ToHexString()
        {
            StringBuilder sb = new StringBuilder(Length * 2);
            for (int i = 0; i < Length; i++)
            {
                sb.Append(Data[Index + i].ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Whether both buffers hold the same bytes.
        /// </summary>
        public bool SequenceEquals(DataBuffer buffer)
        {
            if (buffer == null || buffer.Length != Length)
            {
                return false;
            }
            for (int i = 0; i < Length; i++)
            {
                if (Data[Index + i] != buffer.Data[buffer.Index + i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sets <paramref name="length" /> bytes from <paramref name="offset" /> to <paramref name="value" />.
        /// </summary>
        public void Set(byte value, int offset, int length)
        {
            for (int i = 0; i < length; i++)
            {
                Data[Index + offset + i] = value;
            }
        }

        /// <summary>
        /// Reads UTF-8 text.
        /// </summary>
        public string ReadUtf8String(int offset, int length)
        {
            return Utf8.Decode(Data, Index + offset, length);
        }

        private long ReadN(int offset, int count)
        {
            CheckRange(offset, count);
            long value = 0;
            for (int i = 0; i < count; i++)
            {
                int b = Data[Index + (LittleEndian ? offset + count - 1 - i : offset + i)];
                value = (value << 8) | (long)b;
            }
            return value;
        }

        private void WriteN(long value, int offset, int count)
        {
            CheckRange(offset, count);
            for (int i = 0; i < count; i++)
            {
                int shift = 8 * (LittleEndian ? i : count - 1 - i);
                Data[Index + offset + i] = (byte)(value >> shift);
            }
        }

        private void CheckRange(int offset, int count)
        {
            if (offset < 0 || offset + count > Length)
            {
                throw new ArgumentOutOfRangeException("offset", "Read or write is outside the buffer.");
            }
        }

        /// <summary>Reads one byte.</summary>
        public int Read8(int offset) { return (int)ReadN(offset, 1); }
        /// <summary>Reads one byte and gives the offset after it.</summary>
        public int Read8(int offset, out int nextOffset) { nextOffset = offset + 1; return Read8(offset); }
        /// <summary>Reads two bytes.</summary>
        public int Read16(int offset) { return (int)ReadN(offset, 2); }
        /// <summary>Reads two bytes and gives the offset after them.</summary>
        public int Read16(int offset, out int nextOffset) { nextOffset = offset + 2; return Read16(offset); }
        /// <summary>Reads four bytes (unsigned).</summary>
        public long Read32(int offset) { return ReadN(offset, 4); }
        /// <summary>Reads four bytes (unsigned) and gives the offset after them.</summary>
        public long Read32(int offset, out int nextOffset) { nextOffset = offset + 4; return Read32(offset); }
        /// <summary>Reads eight bytes.</summary>
        public long Read64(int offset) { return ReadN(offset, 8); }

        /// <summary>Writes one byte.</summary>
        public void Write8(int value, int offset) { WriteN(value, offset, 1); }
        /// <summary>Writes one byte and gives the offset after it.</summary>
        public void Write8(int value, int offset, out int nextOffset) { Write8(value, offset); nextOffset = offset + 1; }
        /// <summary>Writes two bytes.</summary>
        public void Write16(int value, int offset) { WriteN(value, offset, 2); }
        /// <summary>Writes two bytes and gives the offset after them.</summary>
        public void Write16(int value, int offset, out int nextOffset) { Write16(value, offset); nextOffset = offset + 2; }
        /// <summary>Writes three bytes.</summary>
        public void Write24(int value, int offset) { WriteN(value, offset, 3); }
        /// <summary>Writes four bytes.</summary>
        public void Write32(long value, int offset) { WriteN(value, offset, 4); }
        /// <summary>Writes four bytes and gives the offset after them.</summary>
        public void Write32(long value, int offset, out int nextOffset) { Write32(value, offset); nextOffset = offset + 4; }
        /// <summary>Writes eight bytes.</summary>
        public void Write64(long value, int offset) { WriteN(value, offset, 8); }

        private int ReadBits(int byteOffset, int bitOffset, int bits)
        {
            return (Read8(byteOffset) >> (8 - bitOffset - bits)) & ((1 << bits) - 1);
        }

        private void WriteBits(int value, int byteOffset, int bitOffset, int bits)
        {
            int shift = 8 - bitOffset - bits;
            int mask = ((1 << bits) - 1) << shift;
            Write8((Read8(byteOffset) & ~mask) | ((value << shift) & mask), byteOffset);
        }

        /// <summary>Reads one bit.</summary>
        public bool Read1(int byteOffset, int bitOffset) { return ReadBits(byteOffset, bitOffset, 1) == 1; }
        /// <summary>Reads two bits.</summary>
        public int Read2(int byteOffset, int bitOffset) { return ReadBits(byteOffset, bitOffset, 2); }
        /// <summary>Reads four bits.</summary>
        public int Read4(int byteOffset, int bitOffset) { return ReadBits(byteOffset, bitOffset, 4); }
        /// <summary>Reads five bits.</summary>
        public int Read5(int byteOffset, int bitOffset) { return ReadBits(byteOffset, bitOffset, 5); }
        /// <summary>Reads seven bits.</summary>
        public int Read7(int byteOffset, int bitOffset) { return ReadBits(byteOffset, bitOffset, 7); }
        /// <summary>Writes one bit.</summary>
        public void Write1(bool value, int byteOffset, int bitOffset) { WriteBits(value ? 1 : 0, byteOffset, bitOffset, 1); }
        /// <summary>Writes two bits.</summary>
        public void Write2(int value, int byteOffset, int bitOffset) { WriteBits(value, byteOffset, bitOffset, 2); }
        /// <summary>Writes four bits.</summary>
        public void Write4(int value, int byteOffset, int bitOffset) { WriteBits(value, byteOffset, bitOffset, 4); }
        /// <summary>Writes five bits.</summary>
        public void Write5(int value, int byteOffset, int bitOffset) { WriteBits(value, byteOffset, bitOffset, 5); }
        /// <summary>Writes seven bits.</summary>
        public void Write7(int value, int byteOffset, int bitOffset) { WriteBits(value, byteOffset, bitOffset, 7); }

        /// <summary>
        /// Copies the bytes of <paramref name="buffer" /> to <paramref name="offset" />.
        /// </summary>
        public void Write(DataBuffer buffer, int offset)
        {
            CheckRange(offset, buffer.Length);
            Buffer.BlockCopy(buffer.Data, buffer.Index, Data, Index + offset, buffer.Length);
        }

        /// <summary>
        /// Copies the bytes of <paramref name="buffer" /> to <paramref name="offset" /> and gives the offset after them.
        /// </summary>
        public void Write(DataBuffer buffer, int offset, out int nextOffset)
        {
            Write(buffer, offset);
            nextOffset = offset + buffer.Length;
        }

        /// <summary>
        /// Copies <paramref name="bytes" /> to <paramref name="offset" />.
        /// </summary>
        public void WriteBytes(byte[] bytes, int offset)
        {
            CheckRange(offset, bytes.Length);
            Buffer.BlockCopy(bytes, 0, Data, Index + offset, bytes.Length);
        }
    }
}
