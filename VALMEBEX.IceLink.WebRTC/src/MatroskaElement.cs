using System;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A Matroska grouping element.
	/// </summary>
	public abstract class MatroskaElement
	{
		/// <summary>
		/// Entry n holds the largest value that fits in n bytes of a variable integer, which is 7n
		/// data bits. Index 0 is only a placeholder.
		/// </summary>
		private static long[] DataBitsMask = new long[] {
			(BitAssistant.LeftShiftLong(1, 0) - 1),
			(BitAssistant.LeftShiftLong(1, 7) - 1),
			(BitAssistant.LeftShiftLong(1, 14) - 1),
			(BitAssistant.LeftShiftLong(1, 21) - 1),
			(BitAssistant.LeftShiftLong(1, 28) - 1),
			(BitAssistant.LeftShiftLong(1, 35) - 1),
			(BitAssistant.LeftShiftLong(1, 42) - 1),
			(BitAssistant.LeftShiftLong(1, 49) - 1),
			(BitAssistant.LeftShiftLong(1, 56) - 1)
		};
		private static DateTime RelativeDateUtc = new DateTime(2001, 1, 1);
		private static int TicksPerNano = 100;

		/// <summary>
		/// Gets the id.
		/// </summary>
		/// <value>The id.</value>
		public abstract byte[] Id { get; }

		/// <summary>
		/// Gets the inner bytes.
		/// </summary>
		/// <returns>The inner bytes.</returns>
		protected abstract byte[] GetInnerBytes();

		/// <summary>
		/// Initializes a new instance of the <see cref="MatroskaElement"/> class.
		/// </summary>
		protected MatroskaElement()
		{
		}

		/// <summary>
		/// Gets or sets whether to write default values.
		/// </summary>
		/// <value>If default values should be written.</value>
		public bool WriteDefaultValues
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the size length.
		/// </summary>
		/// <value>The size length.</value>
		public int SizeLength
		{
			get;
			set;
		}

		/// <summary>
		/// Gets the length.
		/// </summary>
		/// <value>The length.</value>
		public int Length
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the size.
		/// </summary>
		/// <value>The size.</value>
		public int Size
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the bytes.
		/// </summary>
		/// <returns>The bytes.</returns>
		public byte[] GetBytes()
		{
			// Inner elements are written with minimal-length sizes. The requested SizeLength
			// applies only to this element's own size field, so it is cleared while the children
			// serialize and then restored.
			int bytesSizeLength = SizeLength;
			SizeLength = 0;
			byte[] bytes = GetInnerBytes();
			SizeLength = bytesSizeLength;

			ByteOutputStream stream = new ByteOutputStream();
			// Size is the payload length without the ID and size field. Length is the full encoded
			// length including them.
			Size = bytes.Length;
			Write(bytes, Id, stream);
			Length = stream.Size;
			return stream.ToArray();
		}

		/// <summary>
		/// Serializes the variable integer.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>The serialized variable integer.</returns>
		public static byte[] SerializeVariableInteger(long value)
		{
			return SerializeVariableInteger(value, 0);
		}

		/// <summary>
		/// Serializes the variable integer.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="length">The length.</param>
		/// <returns>The serialized variable integer.</returns>
		public static byte[] SerializeVariableInteger(long value, int length)
		{
			if (length == 0)
			{
				length = 1;
				// Picks the smallest length whose maximum value is greater than the value. The
				// all-ones value in each width is skipped, so a 127 takes two bytes: 0x40 0x7F.
				for (; DataBitsMask[length] <= value; length++)
				{
				}
			}
			// The marker bit sits just above the 7*length data bits. For example, 5 with length 1
			// encodes as 0x85, and with length 8 as 0x01 followed by zeros and then 0x05.
			long lengthDescriptor = BitAssistant.LeftShiftLong(1, 7 * length);
			long lengthDescribedValue = value | lengthDescriptor;
			byte[] bytes = new byte[length];
			long workingValue = lengthDescribedValue;
			for (int i = length - 1; i >= 0; i--)
			{
				bytes[i] = (byte)(workingValue & 0xFF);
				workingValue = BitAssistant.RightShiftLong(workingValue, 8);
			}
			return bytes;
		}

		/// <summary>
		/// Writes the variable integer.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="stream">The stream.</param>
		protected void WriteVariableInteger(long value, ByteOutputStream stream)
		{
			WriteVariableInteger(value, stream, 0);
		}

		/// <summary>
		/// Writes the variable integer.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="stream">The stream.</param>
		/// <param name="length">The length.</param>
		protected void WriteVariableInteger(long value, ByteOutputStream stream, int length)
		{
			byte[] bytes = SerializeVariableInteger(value, length);
			stream.WriteBuffer(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Reads the variable integer.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="offset">The offset.</param>
		/// <param name="offsetPlus">The offset plus.</param>
		/// <returns>The variable integer.</returns>
		public static long ReadVariableInteger(byte[] bytes, int offset, out int offsetPlus)
		{
			long value = 0;
			int length = 0;

			byte firstByte = bytes[offset];
			// The position of the first set bit gives the length. Only widths of 1 to 4 bytes are
			// decoded here; any other first byte gives 0 and does not advance the offset.
			if ((firstByte & 0x80) == 0x80)
			{
				length = 1;
				value = bytes[offset] & 0x7F;
			}
			else if ((firstByte & 0xC0) == 0x40)
			{
				length = 2;
				byte[] sub = BitAssistant.SubArray(bytes, offset, length);
				sub[0] &= 0x3F;
				value = Binary.FromBytes16(sub, 0, false);
			}
			else if ((firstByte & 0xE0) == 0x20)
			{
				length = 3;
				byte[] sub = BitAssistant.SubArray(bytes, offset, length);
				sub[0] &= 0x1F;
				value = Binary.FromBytes24(sub, 0, false);
			}
			else if ((firstByte & 0xF0) == 0x10)
			{
				length = 4;
				byte[] sub = BitAssistant.SubArray(bytes, offset, length);
				sub[0] &= 0x0F;
				value = Binary.FromBytes32(sub, 0, false);
			}
			
			offsetPlus = offset + length;
			return value;
		}

		/// <summary>
		/// Writes the unsigned integer.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="id">The id.</param>
		/// <param name="stream">The stream.</param>
		protected void WriteUnsignedInteger(long value, byte[] id, ByteOutputStream stream)
		{
			int length = 0;
			// Counts the bytes needed for a big-endian unsigned value. A zero value writes an
			// empty payload, which Matroska reads as 0.
			for (long mask = long.MaxValue; ((value & mask) != 0) && (length < 8); length++, mask = BitAssistant.LeftShiftLong(mask, 8)) { }
			byte[] bytes = new byte[length];
			long workingValue = value;
			for (int i = length - 1; i >= 0; i--)
			{
				bytes[i] = (byte)(workingValue & 0xFF);
				workingValue = BitAssistant.RightShiftLong(workingValue, 8);
			}
			Write(bytes, id, stream);
		}

		/// <summary>
		/// Reads the unsigned integer.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>The unsigned integer.</returns>
		public static long ReadUnsignedInteger(byte[] value)
		{
			if (value.Length == 1)
			{
				return value[0];
			}
			else if (value.Length == 2)
			{
				return Binary.FromBytes16(value, 0, false);
			}
			else if (value.Length == 3)
			{
				return Binary.FromBytes24(value, 0, false);
			}
			else if (value.Length == 4)
			{
				return Binary.FromBytes32(value, 0, false);
			}
			else if (value.Length == 5)
			{
				return Binary.FromBytes40(value, 0, false);
			}
			else if (value.Length == 6)
			{
				return Binary.FromBytes48(value, 0, false);
			}
			else if (value.Length == 7)
			{
				return Binary.FromBytes56(value, 0, false);
			}
			else if (value.Length == 8)
			{
				return Binary.FromBytes64(value, 0, false);
			}
			return 0;
		}

		/// <summary>
		/// Writes the signed integer.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="id">The id.</param>
		/// <param name="stream">The stream.</param>
		protected void WriteSignedInteger(long value, byte[] id, ByteOutputStream stream)
		{
			// Finds the smallest two's-complement width whose dropped high bits are all copies of
			// the sign. Zero takes zero bytes.
			int length = (value == 0) ? 0 : 1;
			long mask = 0x00000000FFFFFF80;
			long masked = (value < 0) ? mask : 0x00;
			for (; (length < 8) && ((mask & value) != masked); length++, mask = BitAssistant.LeftShiftLong(mask, 8), masked = BitAssistant.LeftShiftLong(masked, 8)) { }
			byte[] bytes = new byte[length];
			long workingValue = value;
			for (int i = length - 1; i >= 0; i--)
			{
				bytes[i] = (byte)(workingValue & 0xFF);
				workingValue = BitAssistant.RightShiftLong(workingValue, 8);
			}
			Write(bytes, id, stream);
		}

		/// <summary>
		/// Reads the signed integer.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>The signed integer.</returns>
		public static long ReadSignedInteger(byte[] value)
		{
			if (value.Length == 1)
			{
				byte b = value[0];
				if (b > 0x7F)
				{
					return b - 0x100;
				}
				return b;
			}
			else if (value.Length == 2)
			{
				int i = Binary.FromBytes16(value, 0, false);
				if (i > 0x7FFF)
				{
					return i - 0x10000;
				}
				return i;
			}
			else if (value.Length == 3)
			{
				int i = Binary.FromBytes24(value, 0, false);
				if (i > 0x7FFFFF)
				{
					return i - 0x1000000;
				}
				return i;
			}
			else if (value.Length == 4)
			{
				long i = Binary.FromBytes32(value, 0, false);
				if (i > 0x7FFFFFFF)
				{
					return i - 0x100000000;
				}
				return i;
			}
			else if (value.Length == 5)
			{
				long i = Binary.FromBytes40(value, 0, false);
				if (i > 0x7FFFFFFFFF)
				{
					return i - 0x10000000000;
				}
				return i;
			}
			else if (value.Length == 6)
			{
				long i = Binary.FromBytes48(value, 0, false);
				if (i > 0x7FFFFFFFFFFF)
				{
					return i - 0x1000000000000;
				}
				return i;
			}
			else if (value.Length == 7)
			{
				long i = Binary.FromBytes56(value, 0, false);
				if (i > 0x7FFFFFFFFFFFFF)
				{
					return i - 0x100000000000000;
				}
				return i;
			}
			else if (value.Length == 8)
			{
				long i = Binary.FromBytes64(value, 0, false);
				if (i > 0x7FFFFFFFFFFFFFFF)
				{
					return ~i;
				}
				return i;
			}
			return 0;
		}

		/// <summary>
		/// Writes the boolean.
		/// </summary>
		/// <param name="value">if set to <c>true</c> [value].</param>
		/// <param name="id">The id.</param>
		/// <param name="stream">The stream.</param>
		protected void WriteBool(bool value, byte[] id, ByteOutputStream stream)
		{
			WriteUnsignedInteger((value == true) ? 1 : 0, id, stream);
		}

		/// <summary>
		/// Reads the bool.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>The bool.</returns>
		public static bool ReadBool(byte[] value)
		{
			return ReadUnsignedInteger(value) == 1;
		}

		/// <summary>
		/// Writes the float.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="id">The id.</param>
		/// <param name="stream">The stream.</param>
		protected void WriteFloat(float value, byte[] id, ByteOutputStream stream)
		{
			Write(BitAssistant.GetFloatBytesNetwork(value), id, stream);
		}

		/// <summary>
		/// Reads the float.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>The float.</returns>
		public static float ReadFloat(byte[] value)
		{
			return BitAssistant.ToFloatNetwork(value, 0);
		}

		/// <summary>
		/// Writes the double.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="id">The id.</param>
		/// <param name="stream">The stream.</param>
		protected void WriteDouble(double value, byte[] id, ByteOutputStream stream)
		{
			Write(BitAssistant.GetDoubleBytesNetwork(value), id, stream);
		}

		/// <summary>
		/// Reads the double.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>The double.</returns>
		public static double ReadDouble(byte[] value)
		{
			return BitAssistant.ToDoubleNetwork(value, 0);
		}

		/// <summary>
		/// Writes the date.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="id">The id.</param>
		/// <param name="stream">The stream.</param>
		protected void WriteDate(DateTime value, byte[] id, ByteOutputStream stream)
		{
			// Matroska dates count nanoseconds from 2001-01-01. One DateTime tick is 100 ns, hence
			// the multiply by 100.
			long nanoseconds = (value.Ticks - RelativeDateUtc.Ticks) * TicksPerNano;
			Write(Binary.ToBytes64(nanoseconds, false), id, stream);
		}

		/// <summary>
		/// Reads the date.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>The date.</returns>
		public static DateTime ReadDate(byte[] value)
		{
			long nanoseconds = Binary.FromBytes64(value, 0, false);
			return new DateTime(RelativeDateUtc.Ticks + (nanoseconds / TicksPerNano));
		}

		/// <summary>
		/// Writes the string.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="id">The id.</param>
		/// <param name="stream">The stream.</param>
		protected void WriteString(string value, byte[] id, ByteOutputStream stream)
		{
			Write(Encoding.UTF8.GetBytes(value), id, stream);
		}

		/// <summary>
		/// Reads the string.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>The string.</returns>
		public static string ReadString(byte[] value)
		{
			return Encoding.UTF8.GetString(value, 0, value.Length);
		}

		/// <summary>
		/// Writes the UTF8 string.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="id">The id.</param>
		/// <param name="stream">The stream.</param>
		protected void WriteUtf8(string value, byte[] id, ByteOutputStream stream)
		{
			Write(Encoding.UTF8.GetBytes(value), id, stream);
		}

		/// <summary>
		/// Reads the UTF8 string.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>The string.</returns>
		public static string ReadUtf8(byte[] value)
		{
			return Encoding.UTF8.GetString(value, 0, value.Length);
		}

		/// <summary>
		/// Writes the GUID.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="id">The id.</param>
		/// <param name="stream">The stream.</param>
		protected void WriteGuid(Guid value, byte[] id, ByteOutputStream stream)
		{
			Write(value.ToByteArray(), id, stream);
		}

		/// <summary>
		/// Reads the GUID.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>The GUID.</returns>
		public static Guid ReadGuid(byte[] value)
		{
			return new Guid(value);
		}

		/// <summary>
		/// Writes a stream with an id, length, and value.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="id">The id.</param>
		/// <param name="stream">The stream.</param>
		protected void Write(byte[] value, byte[] id, ByteOutputStream stream)
		{
			NetworkBuffer.WriteStream(id, stream);
			// The payload size uses SizeLength when it is set (nonzero); otherwise it uses the
			// shortest encoding.
			WriteVariableInteger((long)value.Length, stream, SizeLength);
			NetworkBuffer.WriteStream(value, stream);
		}

		/// <summary>
		/// Reads an identifier.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="offset">The offset.</param>
		/// <param name="offsetPlus">The offset plus.</param>
		/// <returns>The identifier.</returns>
		public static byte[] ReadId(byte[] bytes, int offset, out int offsetPlus)
		{
			int idLength = 0;
			byte firstByte = bytes[offset];
			// An ID keeps its marker bits, unlike a size, and is returned raw. A first byte
			// outside the 1 to 4 byte forms returns null and leaves the offset unchanged.
			if ((firstByte & 0x80) == 0x80)
			{
				idLength = 1;
			}
			else if ((firstByte & 0xC0) == 0x40)
			{
				idLength = 2;
			}
			else if ((firstByte & 0xE0) == 0x20)
			{
				idLength = 3;
			}
			else if ((firstByte & 0xF0) == 0x10)
			{
				idLength = 4;
			}
			offsetPlus = offset;
			if (idLength > 0)
			{
				offsetPlus += idLength;
				return BitAssistant.SubArray(bytes, offset, idLength);
			}
			return null;
		}

		/// <summary>
		/// Reads a value.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="offset">The offset.</param>
		/// <param name="offsetPlus">The offset plus.</param>
		/// <returns>The value.</returns>
		public static byte[] ReadValue(byte[] bytes, int offset, out int offsetPlus)
		{
			long valueLength = -1;
			byte firstByte = bytes[offset];
			if ((firstByte & 0x80) == 0x80)
			{
				// The marker bits are masked off to leave the length. The offset then moves past
				// both the size field and the payload.
				valueLength = firstByte & 0x7F;
				offset++;
			}
			else if ((firstByte & 0xC0) == 0x40)
			{
				valueLength = Binary.FromBytes16(bytes, offset, false) & 0x3FFF;
				offset += 2;
			}
			else if ((firstByte & 0xE0) == 0x20)
			{
				valueLength = Binary.FromBytes24(bytes, offset, false) & 0x1FFFFF;
				offset += 3;
			}
			else if ((firstByte & 0xF0) == 0x10)
			{
				valueLength = Binary.FromBytes32(bytes, offset, false) & 0x0FFFFFFF;
				offset += 4;
			}
			else if ((firstByte & 0xF8) == 0x08)
			{
				valueLength = Binary.FromBytes40(bytes, offset, false) & 0x07FFFFFFFF;
				offset += 5;
			}
			else if ((firstByte & 0xFC) == 0x04)
			{
				valueLength = Binary.FromBytes48(bytes, offset, false) & 0x03FFFFFFFFFF;
				offset += 6;
			}
			else if ((firstByte & 0xFE) == 0x02)
			{
				valueLength = Binary.FromBytes56(bytes, offset, false) & 0x01FFFFFFFFFFFF;
				offset += 7;
			}
			else if ((firstByte & 0xFF) == 0x01)
			{
				valueLength = Binary.FromBytes64(bytes, offset, false) & 0x00FFFFFFFFFFFFFF;
				offset += 8;
			}
			offsetPlus = offset;
			if (valueLength >= 0)
			{
				offsetPlus += (int)valueLength;
				return BitAssistant.SubArray(bytes, offset, (int)valueLength);
			}
			return null;
		}

		/// <summary>
		/// Compares the specified bytes.
		/// </summary>
		/// <param name="bytes1">The bytes1.</param>
		/// <param name="bytes2">The bytes2.</param>
		/// <returns>Whether the bytes are equal.</returns>
		public static bool Compare(byte[] bytes1, byte[] bytes2)
		{
			// Two nulls count as equal, so an unrecognized or null ID only matches a null
			// constant.
			if(bytes1 == null && bytes2 == null)
			{
				return true;
			}
			if(bytes1 == null || bytes2 == null)
			{
				return false;
			}
			if(bytes1.Length != bytes2.Length)
			{
				return false;
			}
			for(int i = 0; i < bytes1.Length; i++)
			{
				if(bytes1[i] != bytes2[i])
				{
					return false;
				}
			}
			return true;
		}
	}
}
