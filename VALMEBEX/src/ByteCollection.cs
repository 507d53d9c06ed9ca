/*
 * Holds three byte helpers: a List<byte> wrapper that mirrors the other typed collections, a
 * mutable single-byte box, and a forward reader over a byte array. The reader keeps a cursor into
 * the array it was given, plus a saved position. Mark saves the cursor and Reset returns to it.
 * Reads and skips move the cursor but never the saved position.
 */
using System.Collections.Generic;

namespace VALMEBEX
{
	public class ByteCollection
	{
		private List<byte> _List;

		public int Count
		{
			get
			{
				return _List.Count;
			}
		}

		public ByteCollection()
		{
			_List = new List<byte>();
		}

		public ByteCollection(byte[] buffer)
		{
			_List = new List<byte>(buffer);
		}

		public void Add(byte b)
		{
			_List.Add(b);
		}

		public void AddRange(byte[] buffer)
		{
			_List.AddRange(buffer);
		}

		public void AddRange(ByteCollection collection)
		{
			_List.AddRange(collection._List);
		}

		public void RemoveRange(int index, int count)
		{
			_List.RemoveRange(index, count);
		}

		public void InsertRange(int index, byte[] buffer)
		{
			_List.InsertRange(index, buffer);
		}

		public void InsertRange(int index, ByteCollection collection)
		{
			_List.InsertRange(index, collection._List);
		}

		public byte[] GetRange(int index, int count)
		{
			return _List.GetRange(index, count).ToArray();
		}

		public byte Get(int index)
		{
			return _List[index];
		}

		public byte[] ToArray()
		{
			return _List.ToArray();
		}
	}

	public class ByteHolder
	{
		public byte Value
		{
			get;
			set;
		}

		public ByteHolder()
		{
		}

		public ByteHolder(byte value)
		{
			Value = value;
		}
	}

	public class ByteInputStream
	{
		private byte[] Bytes;
		private int Position;
		private int MarkedPosition;

		public ByteInputStream(byte[] bytes)
			: this(bytes, 0)
		{
		}

		public ByteInputStream(byte[] bytes, int offset)
		{
			Bytes = bytes;
			Position = offset;
			MarkedPosition = offset;
		}

		public int Available
		{
			get
			{
				return Bytes.Length - Position;
			}
		}

		public void Mark()
		{
			MarkedPosition = Position;
		}

		/// <summary>
		/// Returns the next byte as a value from 0 to 255. Once the cursor reaches the end of the
		/// array, it returns -1 and does not move.
		/// </summary>
		public int Read()
		{
			if (Available >= 1)
			{
				byte b = Bytes[Position++];
				if (b < 0)
					return 256 + b;
				else
					return (int) b;
			}
			else
				return -1;
		}

		public int Read(byte[] buffer, int offset, int length)
		{
			// Clamps the request to what remains. Asking for 8 bytes with 3 left copies 3 and
			// returns 3, and a read at the end returns 0.
			if (length >= Available)
				length = Available;

			BitAssistant.Copy(Bytes, Position, buffer, offset, length);
			Position += length;
			return length;
		}

		public void Reset()
		{
			Position = MarkedPosition;
		}

		public int Skip(int n)
		{
			// Caps the move at the end of the array. With 10 bytes, Position 8 and n = 5, limit is
			// 10, Position becomes 10 and Skip returns 2.
			int limit = MathAssistant.Min(Bytes.Length, Position + n);
			int skipped = limit - Position;
			Position = limit;
			return skipped;
		}
	}
}
